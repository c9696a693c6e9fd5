using System.Net;
using Curator.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Curator.Tests;

[Collection("server")]
public class AuthTests(CuratorHost host) {
    [Fact]
    public async Task TokensFromTheProviderSignInWithTheirRoles() {
        using (var user = await host.ClientAsync("auth-user", null, "user")) {
            Assert.Equal(HttpStatusCode.OK, (await user.GetAsync("/api/me/preferences")).StatusCode);
            // Forbidden rather than Unauthorized: the token is accepted, but the user role does
            // not reach the settings endpoint.
            Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/settings")).StatusCode);
        }
        using (var admin = await host.ClientAsync("auth-admin", "Ada Admin", "administrator")) {
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/settings")).StatusCode);
        }
        using (var anonymous = await host.ClientAsync()) {
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/me/preferences")).StatusCode);
        }

        // The user row is created on first sight; without a name claim the name comes from userinfo.
        using var scope = host.Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CuratorDbContext>();
        Assert.Equal("User auth-user", (await db.Users.SingleAsync(u => u.Subject == "auth-user")).DisplayName);
        Assert.Equal("Ada Admin", (await db.Users.SingleAsync(u => u.Subject == "auth-admin")).DisplayName);
    }
}
