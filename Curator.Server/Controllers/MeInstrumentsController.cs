/*
 * Lets the signed-in user list, follow and unfollow instruments, always scoped to currentUser.Id.
 * Instruments are addressed by PublicId, while follow rows store the internal numeric Id, so each
 * action maps between the two. Actions that may change the follow set then publish the Instruments
 * live topic.
 */
using System.Security.Claims;
using Curator.Data;
using Curator.Domain.Market;
using Curator.Server.Live;
using Curator.Server.Users;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Curator.Server.Controllers
{
	[ApiController]
	[Route("api/me/instruments")]
	public class MeInstrumentsController : ControllerBase
	{
	    private readonly CuratorDbContext db;
        private readonly CurrentUser currentUser;
        private readonly ILiveNotifier live;

        public MeInstrumentsController(CuratorDbContext _db, CurrentUser _currentUser, ILiveNotifier _live)
	    {
	        db = _db;
            currentUser = _currentUser;
            live = _live;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<Guid>>> Get(CancellationToken cancellationToken)
        {
            // The join turns the user's follow rows into instrument PublicIds, so internal ids
            // stay out of the response; a user with no follows gets an empty list.
            return await db.UserInstruments.Where(follow => follow.UserId == currentUser.Id).Join(db.Instruments, follow => follow.InstrumentId, instrument => instrument.Id, (_, instrument) => instrument.PublicId)
                .ToListAsync(cancellationToken);
        }

        [HttpPut("{id:guid}")]
        [ProducesResponseType(204)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> Put(Guid id, CancellationToken cancellationToken)
        {
            // The cast to long? makes a miss yield null instead of 0, so both unknown and disabled
            // instruments reach the 404 below.
            var instrumentId = await db.Instruments.Where(instrument => instrument.PublicId == id && instrument.Enabled).Select(instrument => (long?) instrument.Id)
                .SingleOrDefaultAsync(cancellationToken);

            if (instrumentId == null)
                throw new Cloud.Dralenex.Shared.Web.Exceptions.HttpException(404, "Instrument not found.");

            // A repeated PUT finds the existing row and returns 204 without saving or publishing.
            var exists = await db.UserInstruments.AnyAsync(follow => follow.UserId == currentUser.Id && follow.InstrumentId == instrumentId, cancellationToken);

            if (!exists)
            {
                db.UserInstruments.Add(new UserInstrument
                    { UserId = currentUser.Id, InstrumentId = instrumentId.Value, FollowedAt = DateTime.UtcNow });

                await db.SaveChangesAsync(cancellationToken);

                live.Publish(LiveTopics.Instruments);
            }

            return NoContent();
        }

        [HttpDelete("{id:guid}")]
        [ProducesResponseType(204)]
        public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
        {
            // Deletes in one database statement without loading rows; an unknown or unfollowed id
            // deletes nothing and still returns 204.
            await db.UserInstruments.Where(follow =>
                    follow.UserId == currentUser.Id && db.Instruments.Any(instrument =>
                        instrument.Id == follow.InstrumentId && instrument.PublicId == id))
                .ExecuteDeleteAsync(cancellationToken);

            // Publishes even when no row was deleted.
            live.Publish(LiveTopics.Instruments);

            return NoContent();
        }
    }
}
