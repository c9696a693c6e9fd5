/*
 * Builds and starts the Curator web host: logging, JWT bearer and API-key authentication, role and
 * scope policies, the MCP server, SignalR live notifications, data protection, outbound HTTP
 * clients, Hangfire jobs, OpenAPI generation and the request pipeline. Main registers all services
 * first, then builds the app and adds middleware in an order that matters: forwarded headers come
 * first, the ingestion size limit is set before any body is read, static files and the Hangfire
 * dashboard run before authentication, and authentication runs before authorization and user
 * tracking. After the endpoints are mapped, the database is migrated and recurring jobs are
 * registered, and only then does app.Run start hosted services and begin serving. OIDC settings,
 * fetching options, the jobs section and the Hangfire path are each read once from configuration
 * and captured by later lambdas.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Xml.Linq;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Hangfire;
using Hangfire.Storage.SQLite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Configuration;
using NLog;
using NLog.Extensions.Logging;
using NLog.Targets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using Cloud.Dralenex.Shared.Shared.Helpers;
using Cloud.Dralenex.Shared.Web.Exceptions;
using Cloud.Dralenex.Shared.Web.Middlewares;
using Cloud.Dralenex.Shared.Web.Services;
using Curator.Data;
using Curator.Server.Enrichment;
using Curator.Server.Fetching;
using Curator.Server.Ingestion;
using Curator.Server.Jobs;
using Curator.Server.Live;
using Curator.Server.Market;
using Curator.Server.Mcp;
using Curator.Server.Services;
using Curator.Server.Settings;
using Curator.Server.Sources;
using Curator.Server.Tags;
using Curator.Server.Threads;
using Curator.Server.Users;
using Scalar.AspNetCore;
using System.ComponentModel;
using System.Net;
using HttpMethod = System.Net.Http.HttpMethod;
using NLog.Config;
using Microsoft.AspNetCore.HttpOverrides;
using System.Linq.Expressions;
using System.Net.Http.Headers;

namespace Curator.Server;

public class Program
{
    private static void Main( string[] args )
    {
        // These locals are captured by configuration lambdas that run later, when options or
        // clients are first resolved, so each value must be assigned before Build and is never
        // reassigned.
        WebApplicationBuilder builder;
        NLog.ILogger logger;
        string? oidcAuthority;
        string? oidcAudience;
        bool oidcRequireHttpsMetadata;
        IConfigurationSection oidcSection;
        FetchingOptions fetchingOptions;
        IConfigurationSection jobsSection;
        string hangFireDatabase;
        long maxIngestBytes;

        // A Windows service starts with the system directory as its working directory; switching
        // to the binaries folder makes relative paths resolve next to the executable.
        if ( WindowsServiceHelpers.IsWindowsService() )
        {
            Directory.SetCurrentDirectory( AppContext.BaseDirectory );
        }

        // The SPA build is looked for in ../web/browser beside the binaries. Serving it is decided
        // once at startup, and when the folder is missing WebRootPath stays null so the framework
        // default applies.
        string webDirectory = Path.GetFullPath( Path.Combine( AppContext.BaseDirectory, "..", "web", "browser" ) );
        bool serveSpa = Directory.Exists( webDirectory );

        builder = WebApplication.CreateBuilder( new WebApplicationOptions
        {
            Args = args,
            WebRootPath = serveSpa ? webDirectory : null
        } );

        // Logging is set up before anything else so later startup steps can log. A Debug-level
        // file target is always added, and a Sentry target at Info level only when a DSN is
        // configured.
        NLogBuilder nlogBuilder = new NLogBuilder()
            .WithApplicationName( "Curator.Server" )
            .WithFile( NLog.LogLevel.Debug );

        string? sentryDsn = builder.Configuration[ "Sentry:Dsn" ];
        if ( !string.IsNullOrEmpty( sentryDsn ) )
        {
            nlogBuilder.WithSentry( sentryDsn, NLog.LogLevel.Info, true );
        }

        nlogBuilder.Build( null );

        logger = LogManager.GetCurrentClassLogger();
        logger.Info( "NLog started" );

        // Keeping the logger factory filter means the Microsoft logging filter rules still apply
        // on top of the NLog rules.
        builder.Logging.AddNLog( new NLogProviderOptions
        {
            RemoveLoggerFactoryFilter = false
        } );

        // This has no effect when the process is not running as a Windows service.
        builder.Host.UseWindowsService( options =>
        {
            options.ServiceName = "Curator.Server";
        } );

        builder.Services.Configure<ForwardedHeadersOptions>( options =>
        {
            // Only the client address and the scheme are taken from the proxy headers; the Host
            // header is left as received.
            options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;

            // Trust the local reverse proxy only; external X-Forwarded-* headers are ignored.
            options.KnownIPNetworks.Clear();
            // Both lists are emptied so that no network range counts as trusted, only the two
            // loopback addresses added below.
            options.KnownProxies.Clear();
            options.KnownProxies.Add( IPAddress.Loopback );
            options.KnownProxies.Add( IPAddress.IPv6Loopback );
        } );

        oidcSection = builder.Configuration.GetSection( "Authentication:Oidc" );
        oidcAuthority = oidcSection[ "Authority" ];
        oidcAudience = oidcSection[ "Audience" ];
        // HTTPS metadata is required when the key is absent.
        oidcRequireHttpsMetadata = oidcSection.GetValue( "RequireHttpsMetadata", true );

        builder.Services
            .AddAuthentication( options =>
            {
                // JWT bearer is the default scheme, so the fallback and User policies see only JWT
                // identities; the API-key scheme runs only where a policy names it.
                options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            } )
            .AddJwtBearer( options =>
            {
                options.Authority = oidcAuthority;
                options.Audience = oidcAudience;
                options.RequireHttpsMetadata = oidcRequireHttpsMetadata;
                // Claim types are kept as they appear in the token, which the "name" and
                // "application/role" settings below rely on.
                options.MapInboundClaims = false;
                options.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        string authorization = context.Request.Headers.Authorization.ToString();
                        // Bearer values starting with "cur_" are API keys, not JWTs. NoResult
                        // makes the JWT handler skip them rather than fail on a malformed token.
                        // The match ignores case, so "bearer CUR_el_x" is skipped too.
                        if ( authorization.StartsWith( "Bearer cur_", StringComparison.OrdinalIgnoreCase ) )
                        {
                            context.NoResult();
                            return Task.CompletedTask;
                        }

                        // Browser SignalR transports cannot set headers, so the token arrives as
                        // an access_token query value. It is accepted only under the hub path and
                        // ignored on every other path.
                        string accessToken = context.Request.Query[ "access_token" ].ToString();
                        if ( !string.IsNullOrEmpty( accessToken ) && context.Request.Path.StartsWithSegments( LiveHub.Path ) )
                        {
                            context.Token = accessToken;
                        }

                        return Task.CompletedTask;
                    }
                };
                // Issuer and audience are checked only when they are configured, while the signing
                // key and lifetime are always checked. Roles come from the "application/role"
                // claim, which the RequireRole calls below test.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = !string.IsNullOrEmpty( oidcAuthority ),
                    ValidIssuer = oidcAuthority,
                    ValidateAudience = !string.IsNullOrEmpty( oidcAudience ),
                    ValidAudience = oidcAudience,
                    ValidateIssuerSigningKey = true,
                    ValidateLifetime = true,
                    RoleClaimType = "application/role",
                    NameClaimType = "name"
                };
            } )
            .AddScheme<AuthenticationSchemeOptions, ElApiKeyAuthenticationHandler>( "ElApiKey", null );

        #region Authorization

        // Either role satisfies this policy. It is also the fallback policy, so every endpoint
        // without its own authorization metadata requires it, and only endpoints marked
        // AllowAnonymous, such as the OpenAPI, Scalar and SPA fallback endpoints below, skip it.
        AuthorizationPolicy defaultPolicy = new AuthorizationPolicyBuilder()
           .RequireAuthenticatedUser()
           .RequireRole( "user", "administrator" )
           .Build();

        // The two API-key policies differ only in the required scope value. Each names the
        // ElApiKey scheme explicitly, because that scheme is not the default.
        builder.Services
            .AddAuthorizationBuilder()
            .AddPolicy( "User", defaultPolicy )
            .AddPolicy( "Administrator", policy =>
                policy.RequireAuthenticatedUser()
                        .RequireRole( "administrator" )
            )
            // API key (EL ingestion): only the "el" scope. No roles - EL is not a user.
            .AddPolicy( "ElApiKey", policy =>
                policy.AddAuthenticationSchemes( "ElApiKey" )
                        .RequireAuthenticatedUser()
                        .RequireClaim( "curator/scope", "el" )
            )
            .AddPolicy( "McpApiKey", policy =>
                policy.AddAuthenticationSchemes( "ElApiKey" )
                        .RequireAuthenticatedUser()
                        .RequireClaim( "curator/scope", "mcp" )
            )
            .SetFallbackPolicy( defaultPolicy );

        #endregion

        builder.Services.AddSingleton<ReadOnlyDatabase>();
        // The server version falls back to "dev" when no Version setting exists. Stateless mode
        // handles each HTTP request without a server-side session. The endpoint is mapped at /mcp
        // and needs the McpApiKey policy.
        builder.Services.AddMcpServer( options =>
            {
                options.ServerInfo = new Implementation
                {
                    Name = "curator",
                    Version = builder.Configuration[ "Version" ] ?? "dev"
                };
                options.ServerInstructions = DatabaseTools.Instructions;
            } )
            .WithHttpTransport( options =>
            {
                options.SessionMode = HttpServerSessionMode.Stateless;
            } )
            .WithTools<DatabaseTools>();

        builder.Services.AddHttpContextAccessor();

        #region Caching

        builder.Services.AddMemoryCache();

        #endregion

        builder.Services.AddScoped<CuratorDbContext>();

        #region Users

        builder.Services.AddScoped<ProviderIdentityService, OidcIdentityService>();
        builder.Services.AddScoped<CurrentUser>();

        #endregion

        builder.Services.AddSignalR();
        // One LiveNotifier instance is shared through the concrete type, the interface and the
        // hosted service. Registering the hosted service by type would create a second, separate
        // instance.
        builder.Services.AddSingleton<LiveNotifier>();
        builder.Services.AddSingleton<ILiveNotifier>( services => services.GetRequiredService<LiveNotifier>() );
        builder.Services.AddHostedService( services => services.GetRequiredService<LiveNotifier>() );

        // A fixed application name keeps protected data readable when the app runs from a
        // different folder. Keys are stored on disk at the configured path or the app-data
        // default, and on Windows they are also encrypted at rest with DPAPI.
        var dataProtection = builder.Services.AddDataProtection()
            .SetApplicationName( "Curator" )
            .PersistKeysToFileSystem( new DirectoryInfo( CuratorDbContext.ResolveAppDataPath( builder.Configuration[ "DataProtection:KeysPath" ] ?? "{appDataPath}/keys" ) ) );
        if ( OperatingSystem.IsWindows() )
        {
            dataProtection.ProtectKeysWithDpapi();
        }

        builder.Services.AddSingleton<SettingsService>();
        // As with LiveNotifier, the interface resolves to the same singleton SettingsService.
        builder.Services.AddSingleton<ISettings>( services => services.GetRequiredService<SettingsService>() );

        builder.Services.Configure<IngestionOptions>( builder.Configuration.GetSection( IngestionOptions.SectionName ) );
        builder.Services.AddScoped<IngestionService>();

        // Delegating handlers used with IHttpClientFactory must be transient, because the factory
        // builds a new handler chain for each client pipeline.
        builder.Services.AddTransient<HostRedirectHandler>();
        // LLM calls can be slow, so this client allows three minutes per request instead of the
        // default 100 seconds.
        builder.Services.AddHttpClient( "openrouter", client =>
        {
            client.BaseAddress = new Uri( Curator.Server.Llm.OpenRouterClient.BaseUrl );
            client.Timeout = TimeSpan.FromMinutes( 3 );
            client.DefaultRequestHeaders.Add( "X-Title", "Curator" );
        } ).AddHttpMessageHandler<HostRedirectHandler>();

        builder.Services.AddScoped<Curator.Server.Llm.IOpenRouterClient, Curator.Server.Llm.OpenRouterClient>();
        builder.Services.AddScoped<StoryClusterer>();
        builder.Services.AddScoped<ClaimBuilder>();
        builder.Services.AddScoped<StorySummaries>();
        builder.Services.AddScoped<Curation>();
        builder.Services.AddScoped<TagStore>();
        builder.Services.AddScoped<TagAdmin>();
        builder.Services.AddScoped<ThreadMembership>();
        builder.Services.AddScoped<ThreadRefreshes>();
        builder.Services.AddScoped<ThreadService>();
        builder.Services.AddSingleton<SourcePresets>();

        #region Market

        // Resolving IEnumerable<IMarketProvider> gives all four providers in this order, while
        // resolving a single IMarketProvider gives only the last one registered.
        builder.Services.AddScoped<IMarketProvider, CoinGeckoProvider>();
        builder.Services.AddScoped<IMarketProvider, BinanceProvider>();
        builder.Services.AddScoped<IMarketProvider, EodhdProvider>();
        builder.Services.AddScoped<IMarketProvider, YfapiProvider>();
        builder.Services.AddScoped<MarketProviders>();
        builder.Services.AddScoped<QuoteStore>();
        builder.Services.AddSingleton<CoinGeckoCatalog>();

        #endregion

        #region Fetching

        builder.Services.Configure<FetchingOptions>( builder.Configuration.GetSection( "Fetching" ) );
        // The section is bound twice. Configure serves IOptions consumers, and this snapshot is
        // read here because the fetch client setup needs its values. It falls back to defaults
        // when the section is missing and does not follow later configuration reloads.
        fetchingOptions = builder.Configuration.GetSection( "Fetching" ).Get<FetchingOptions>() ?? new FetchingOptions();

        builder.Services.AddHttpClient( "fetch", client =>
        {
            client.Timeout = fetchingOptions.Timeout;
            client.DefaultRequestHeaders.UserAgent.ParseAdd( fetchingOptions.UserAgent );
            // The q weights rank RSS and Atom feeds first, then generic XML and HTML at 0.9, then
            // anything else at 0.8.
            client.DefaultRequestHeaders.Accept.ParseAdd( "application/rss+xml, application/atom+xml, application/xml;q=0.9, text/html;q=0.9, */*;q=0.8" );
        } )
        .ConfigurePrimaryHttpMessageHandler( () => new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All
        } )
        .AddHttpMessageHandler<HostRedirectHandler>();

        #endregion

        #region Jobs

        jobsSection = builder.Configuration.GetSection( "Jobs" );
        // The job database path comes from Jobs:Database, or defaults to hangfire.db in the app
        // data path.
        hangFireDatabase = CuratorDbContext.ResolveAppDataPath( jobsSection[ "Database" ] ?? "{appDataPath}/hangfire.db" );

        builder.Services.AddHangfire( ( services, configuration ) =>
        {
            configuration.UseRecommendedSerializerSettings()
                .UseSimpleAssemblyNameTypeSerializer()
                .SetDataCompatibilityLevel( CompatibilityLevel.Version_180 )
                .UseSQLiteStorage( hangFireDatabase, new SQLiteStorageOptions() );

            // Hangfire registers its own global AutomaticRetryAttribute. The existing filters are
            // copied into a list first so they can be removed without changing the collection
            // while it is enumerated, which leaves the configured retry filter as the only one.
            List<AutomaticRetryAttribute> existingRetries = [ .. GlobalJobFilters.Filters
                .Select( filter => filter.Instance )
                .OfType<AutomaticRetryAttribute>() ];

            existingRetries.ForEach( existing => GlobalJobFilters.Filters.Remove( existing ) );

            // Failed jobs are retried three times unless Jobs:RetryAttempts says otherwise.
            configuration.UseFilter( new AutomaticRetryAttribute
            {
                Attempts = jobsSection.GetValue( "RetryAttempts", 3 )
            } );

            // The filter receives the same LiveNotifier singleton through its interface.
            configuration.UseFilter( new LiveJobsFilter( services.GetRequiredService<ILiveNotifier>() ) );
        } );

        builder.Services.AddHangfireServer( options =>
        {
            // Two workers run jobs unless Jobs:WorkerCount says otherwise.
            options.WorkerCount = jobsSection.GetValue( "WorkerCount", 2 );
        } );

        // The updater service runs only when an update manifest URI is configured.
        if ( !string.IsNullOrEmpty( builder.Configuration[ "UpdaterManifestUri" ] ) )
        {
            builder.Services.AddHostedService<UpdaterService>();
        }

        #endregion

        builder.Services.AddOpenApi( options =>
        {
            // JsonElement and JsonElement? are both unwrapped to JsonElement and inlined, rather
            // than emitted as a shared component schema.
            options.CreateSchemaReferenceId = type =>
                ( Nullable.GetUnderlyingType( type.Type ) ?? type.Type ) == typeof( JsonElement ) ? null : OpenApiOptions.CreateDefaultSchemaReferenceId( type );

            options.AddOperationTransformer( ( operation, context, ct ) =>
            {
                if ( context.Description.ActionDescriptor is Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor action )
                {
                    // Controller actions get ids of the form Controller_Action, for example
                    // ItemsController.Create becomes "Items_Create". Other endpoints keep their
                    // default ids.
                    operation.OperationId = $"{action.ControllerName}_{action.ActionName}";
                }
                return Task.CompletedTask;
            } );

            options.AddOperationTransformer( ( operation, context, ct ) =>
            {
                // Error status codes without a typed body get a plain-text body.
                foreach ( var (status, response) in operation.Responses ?? [] )
                {
                    // hasBody is true when a declared response for the same status has a real type
                    // that is not ProblemDetails. For example, a 404 declared only with
                    // ProblemDetails gets the text/plain string body, a 200 is skipped because its
                    // code is under 400, and "default" fails the integer parse.
                    bool hasBody = context.Description.SupportedResponseTypes.Any( type =>
                        type.StatusCode.ToString() == status
                        && type.Type != null
                        && type.Type != typeof( void )
                        && !typeof( ProblemDetails ).IsAssignableFrom( type.Type ) );
                    if ( int.TryParse( status, out int code )
                        && code >= 400
                        && !hasBody
                        && response is OpenApiResponse concrete )
                    {
                        concrete.Content = new Dictionary<string, OpenApiMediaType>
                        {
                            [ "text/plain" ] = new OpenApiMediaType
                            {
                                Schema = new OpenApiSchema { Type = JsonSchemaType.String }
                            }
                        };
                    }
                }

                return Task.CompletedTask;
            } );

            options.AddOperationTransformer( ( operation, context, ct ) =>
            {
                // Operations whose authorization metadata names the ElApiKey policy get their own
                // security requirement, which replaces the document-wide Auth0 requirement set
                // below.
                IEnumerable<string?> policies = context.Description.ActionDescriptor.EndpointMetadata
                    .OfType<IAuthorizeData>()
                    .Select( data => data.Policy );

                if ( policies.Contains( "ElApiKey" ) )
                {
                    operation.Security =
                    [
                        new OpenApiSecurityRequirement
                        {
                            [ new OpenApiSecuritySchemeReference( "ElApiKey", context.Document ) ] = new List<string>()
                        }
                    ];
                }

                return Task.CompletedTask;
            } );

            options.AddDocumentTransformer( ( document, _, _ ) =>
            {
                // Components and the scheme dictionary are created only when missing, so entries
                // added elsewhere are kept.
                document.Components ??= new OpenApiComponents();

                document.Components.SecuritySchemes ??= new Dictionary<string, IOpenApiSecurityScheme>();

                document.Components.SecuritySchemes[ "Auth0" ] = new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.OAuth2,
                    Description = "Auth0 login (Authorization Code + PKCE)",
                    Flows = new OpenApiOAuthFlows
                    {
                        AuthorizationCode = new OpenApiOAuthFlow
                        {
                            AuthorizationUrl = new Uri( new Uri( oidcAuthority ), "authorize" ),
                            TokenUrl = new Uri( new Uri( oidcAuthority ), "oauth/token" ),
                            Scopes = new Dictionary<string, string>
                            {
                                [ "openid" ] = "OpenID",
                                [ "profile" ] = "Name"
                            }
                        }
                    }
                };

                document.Components.SecuritySchemes[ "ElApiKey" ] = new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.ApiKey,
                    In = ParameterLocation.Header,
                    Name = "X-Api-Key",
                    Description = "EL API key (cur_el_...), for POST /api/items"
                };

                // Every operation requires Auth0 unless an operation transformer above sets its
                // own requirement.
                document.Security =
                [
                    new OpenApiSecurityRequirement
                    {
                        [ new OpenApiSecuritySchemeReference( "Auth0", document ) ] = new List<string>()
                    }
                ];

                return Task.CompletedTask;
            } );
        } );

        // Minimal APIs and MVC controllers keep separate JSON settings, so the enum converter is
        // added to both. Enums are written as camelCase names, and integer values are still
        // accepted on input.
        builder.Services.ConfigureHttpJsonOptions( options =>
        {
            options.SerializerOptions.Converters.Add( new JsonStringEnumConverter( JsonNamingPolicy.CamelCase, allowIntegerValues: true ) );
        } );

        builder.Services.AddControllers().AddJsonOptions( options =>
        {
            options.JsonSerializerOptions.Converters.Add( new JsonStringEnumConverter( JsonNamingPolicy.CamelCase, allowIntegerValues: true ) );
        } );

        WebApplication app = builder.Build();

        // This runs first so authentication, redirects and logging see the client address and
        // scheme reported by the proxy.
        app.UseForwardedHeaders();

        // Ingestion endpoints get their own request body size limit, set per request
        // before the body is read.
        maxIngestBytes = app.Services.GetRequiredService<IOptions<IngestionOptions>>().Value.MaxRequestBytes;
        // StartsWithSegments matches "/api/items" and "/api/items/x" but not "/api/itemsx". The
        // branch rejoins the main pipeline afterwards. If the feature is read-only, because the
        // body is already being read or the server does not support changing it, the server limit
        // is left unchanged.
        app.UseWhen( context => context.Request.Path.StartsWithSegments( "/api/items" ), branch =>
            branch.Use( ( context, next ) =>
            {
                IHttpMaxRequestBodySizeFeature? feature =
                    context.Features.Get<IHttpMaxRequestBodySizeFeature>();
                if ( feature is { IsReadOnly: false } )
                {
                    feature.MaxRequestBodySize = maxIngestBytes;
                }
                return next( context );
            } ) );

        // A SettingValidationException becomes a 400 response carrying its message; every other
        // exception maps to null here.
        app.UseHttpException( ex => ex switch
        {
            SettingValidationException =>
                new HttpException( StatusCodes.Status400BadRequest, ex.Message ),
            _ => null
        } );

        // The OpenAPI JSON and the Scalar UI exist only in Development and are marked anonymous so
        // the fallback policy does not block them.
        if ( app.Environment.IsDevelopment() )
        {
            app.MapOpenApi( "/openapi/{documentName}.json" ).AllowAnonymous();
            app.MapScalarApiReference( options =>
            {
                options.AddPreferredSecuritySchemes( [ "Auth0" ] );

                // Scalar signs in with the authorization code flow and S256 PKCE, using the client
                // id from configuration. The audience query parameter asks the provider for an
                // access token for this API.
                options.AddAuthorizationCodeFlow( "Auth0", flow =>
                {
                    flow.WithClientId( oidcSection[ "ClientId" ] )
                        .WithPkce( Pkce.Sha256 )
                        .WithSelectedScopes( [ "openid", "profile" ] )
                        .AddQueryParameter( "audience", oidcAudience );
                } );

                options.EnablePersistentAuthentication();
            } )
            .AllowAnonymous();
        }

        if ( serveSpa )
        {
            // UseDefaultFiles only rewrites "/" to index.html, so it has to come before
            // UseStaticFiles. Both run before authentication, so static assets are served without
            // signing in.
            app.UseDefaultFiles();
            app.UseStaticFiles();
        }

        // Dashboard access is decided by LocalDashboardAuthorizationFilter. Because this comes
        // before UseAuthentication, the ASP.NET policies do not apply to it.
        app.UseHangfireDashboard( "/hangfire", new DashboardOptions
        {
            Authorization = [ new LocalDashboardAuthorizationFilter() ]
        } );

        // Authorization needs the user that authentication sets. UserTrackingMiddleware runs after
        // both, so it sees the authenticated user, and requests rejected by authorization never
        // reach it.
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseMiddleware<UserTrackingMiddleware>();

        app.MapControllers();
        // The hub path is the same one the JWT handler checks for query-string tokens.
        app.MapHub<LiveHub>( LiveHub.Path );
        app.MapMcp( "/mcp" ).RequireAuthorization( "McpApiKey" );

        // Fallback routes match only when no other endpoint did. They are anonymous so the SPA can
        // load before the user signs in.
        if ( serveSpa )
        {
            // Unknown paths get index.html (client-side routing).
            app.MapFallbackToFile( "index.html" ).AllowAnonymous();
        }

        // Migration runs after Build but before Run, so the schema is current before hosted
        // services, including the Hangfire server, start and before requests arrive.
        DatabaseInitializer.Migrate( app.Services );

        // The job manager comes from the container, so the recurring jobs are stored in the SQLite
        // job database configured above.
        JobRegistration.RegisterRecurringJobs( app.Services.GetRequiredService<IRecurringJobManager>() );

        // Run starts the hosted services and blocks until the host shuts down.
        app.Run();
    }
}
