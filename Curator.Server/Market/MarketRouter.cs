namespace Curator.Server.Market;

/// <summary>
/// The request-router policy as a pure function, testable without a database: given the prioritised
/// needs, the eligible candidates for every instrument and the current budget state, decide what to
/// fetch from where. Each need is covered in ranges no longer than the chosen source allows, charging
/// that source's budget for every planned task.
/// </summary>
public static class MarketRouter
{

 /// <summary>Free sources first, then the one with the most remaining capacity.</summary>
 public const string FreeFirst = "free-first";

 /// <summary>Strict ordering by source priority.</summary>
 public const string Priority = "priority";

 /// <summary>Spread requests over the sources.</summary>
 public const string RoundRobin = "round-robin";

 public static IReadOnlyList<PlannedTask> Plan(IReadOnlyList<MarketNeed> needs,
  IReadOnlyList<MarketCandidate> candidates, IReadOnlyDictionary<long, MarketSourceBudget> budgets,
  string strategy, DateOnly today, DateTime now)
 {
  var tasks = new List<PlannedTask>();
  var eligible = candidates.GroupBy(candidate => candidate.InstrumentId)
   .ToDictionary(group => group.Key, group => group.ToList());

  // Needs are walked by start date, so earlier ranges claim budget first; a later need may find
  // every source spent and stay partly uncovered.
  foreach(var need in needs.OrderBy(need => need.From))
  {
   var covered = need.From;
   while(covered <= need.To)
   {
    // Re-evaluated on each pass because charging the previous task can push a source out of budget
    // or change the ordering.
    var usable = (eligible.GetValueOrDefault(need.InstrumentId) ?? []).Where(candidate =>
     budgets.TryGetValue(candidate.SourceId, out var budget) && !budget.CoolingDown && budget.CanAfford(now))
     .Where(candidate => Earliest(budgets[candidate.SourceId].Config, today) <= need.To).ToList();
    // Leaves the rest of this need unplanned when no source can afford it or reach back far
    // enough; the next need is still tried.
    if(usable.Count == 0) break;

    var chosen = Order(usable, budgets, strategy, now).First();
    var budget = budgets[chosen.SourceId];
    // A source with limited history cannot serve dates before its reach, so the start moves
    // forward and the skipped older days stay unplanned.
    var from = Max(covered, Earliest(budget.Config, today));
    // Example: from 1 Jan with MaxRangeDays 365 gives to 31 Dec in a common year, capped at the
    // need's end.
    var to = Min(need.To, from.AddDays(budget.Config.MaxRangeDays - 1));

    tasks.Add(new PlannedTask(need.InstrumentId, chosen.SourceId, chosen.ProviderSymbol, from, to,
     budget.Config.RequestCost));
    budget.Charge(now);
    // Always moves past the planned range, so the loop ends once the need's end is passed or no
    // source is usable.
    covered = to.AddDays(1);
   }
  }
  return tasks;
 }

 static IEnumerable<MarketCandidate> Order(List<MarketCandidate> usable, IReadOnlyDictionary<long, MarketSourceBudget> budgets,
  string strategy, DateTime now) => strategy switch
 {
  Priority => usable.OrderByDescending(candidate => candidate.Priority).ThenBy(candidate => candidate.SourceId),
  RoundRobin => usable.OrderBy(candidate => budgets[candidate.SourceId].RecentTasks)
   .ThenBy(candidate => candidate.SourceId),
  _ => usable.OrderByDescending(candidate => budgets[candidate.SourceId].Config.Free)
   .ThenByDescending(candidate => budgets[candidate.SourceId].RemainingFraction(now))
   .ThenByDescending(candidate => candidate.Priority).ThenBy(candidate => candidate.SourceId),
 };

 /// <summary>
 /// Without MaxHistoryDays the reach is unbounded. Example: 30 days before 31 March is 1 March.
 /// </summary>
 static DateOnly Earliest(MarketSourceConfig config, DateOnly today)
  => config.MaxHistoryDays is { } days ? today.AddDays(-days) : DateOnly.MinValue;

 static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;
 static DateOnly Min(DateOnly a, DateOnly b) => a < b ? a : b;
}
