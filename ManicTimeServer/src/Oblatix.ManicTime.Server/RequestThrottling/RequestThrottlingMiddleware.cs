using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.RequestThrottling;

/// <summary>
/// Limits concurrent requests by the rules of "web.throttling" (<see cref="Throttling"/>). A request counts against every
/// enabled rule one of whose filters it matches (a rule without filters matches all). When a rule is at its
/// MaxConcurrency, MaxConcurrencyPerUser or MaxConcurrencyPerIp, the request waits in that rule's queue if fewer than
/// MaxQueueLength wait there, else it is refused with 429 and a Retry-After between MinRetryAfter and MaxRetryAfter seconds.
/// The configured Rules come first; a filter they name is taken out of the DefaultRules, so a rule that is disabled or
/// has no limits lifts the default limits from the requests it names.
/// </summary>
public class RequestThrottlingMiddleware
{
	public const string SettingsKey = "web.throttling";

	private readonly RequestDelegate _next;
	private readonly object _syncRoot = new();
	private readonly LinkedList<QueuedRequest> _queue = new();
	/// <summary>
	/// SettingsChanged replaces the whole state at once. Invoke reads it once, so one request sees
	/// a single set of rules throughout.
	/// </summary>
	private volatile State? _state;

	public RequestThrottlingMiddleware(RequestDelegate next, GlobalAppSettings globalAppSettings)
	{
		_next = next;
		globalAppSettings.SafeSubscribe(SettingsChanged);
		SettingsChanged(globalAppSettings.GetSnapshotForGlobalScope());
	}

	public async Task Invoke(HttpContext context, RequestStore requestStore)
	{
		State? state = _state;
		if (state == null)
		{
			await _next(context);
			return;
		}

		ThrottlingRequestInfo request = ThrottlingRequestInfo.Create(context, requestStore);
		ActiveRule[] rules = state.Rules.Where(a => a.Matches(request)).ToArray();
		if (rules.Length == 0)
		{
			await _next(context);
			return;
		}

		QueuedRequest? queued = null;
		lock (_syncRoot)
		{
			// Counts go to every matching rule or to none. The first rule that can't take the
			// request holds its queue place.
			ActiveRule? blockingRule = rules.FirstOrDefault(a => !a.Count.CanAdd(request));
			if (blockingRule == null)
			{
				rules.Each(a => a.Count.Add(request));
			}
			else if (blockingRule.QueueLength < (blockingRule.Count.Rule.MaxQueueLength ?? 0))
			{
				queued = new QueuedRequest(request, rules, blockingRule);
				blockingRule.QueueLength++;
				_queue.AddLast(queued.Node);
			}
			else
			{
				// An empty array marks refusal. Nothing was counted, so Release must not run for
				// it.
				rules = Array.Empty<ActiveRule>();
			}
		}

		if (rules.Length == 0)
		{
			await RefuseAsync(context, state, request);
			return;
		}

		// Release counts a queued request in for all its rules before admitting it, so the finally
		// below takes its counts off again.
		if (queued != null && !await WaitAsync(queued, context.RequestAborted))
		{
			return;
		}

		try
		{
			await _next(context);
		}
		finally
		{
			Release(rules, request);
		}
	}

	private async Task<bool> WaitAsync(QueuedRequest queued, CancellationToken cancellationToken)
	{
		try
		{
			await queued.Admitted.Task.WaitAsync(cancellationToken);
			return true;
		}
		catch (OperationCanceledException)
		{
			lock (_syncRoot)
			{
				// The request may have been admitted after the wait was cancelled but before this
				// lock. Its counts are then already added, so it has to go on and be released.
				if (queued.Admitted.Task.IsCompleted)
				{
					return true;
				}

				_queue.Remove(queued.Node);
				queued.BlockingRule.QueueLength--;
				return false;
			}
		}
	}

	private void Release(ActiveRule[] rules, ThrottlingRequestInfo request)
	{
		lock (_syncRoot)
		{
			rules.Each(a => a.Count.Remove(request));

			// The whole queue is walked in arrival order and every request that now fits is let
			// in. A later request can therefore pass an earlier one that is still blocked.
			LinkedListNode<QueuedRequest>? node = _queue.First;
			while (node != null)
			{
				LinkedListNode<QueuedRequest>? next = node.Next;
				QueuedRequest queued = node.Value;
				// All of the request's rules are checked again, not only the one that blocked it.
				if (queued.Rules.All(a => a.Count.CanAdd(queued.Request)))
				{
					queued.Rules.Each(a => a.Count.Add(queued.Request));
					_queue.Remove(node);
					queued.BlockingRule.QueueLength--;
					// Continuations run asynchronously, so admitted requests don't resume while
					// this lock is held.
					queued.Admitted.TrySetResult();
				}

				node = next;
			}
		}
	}

	private static async Task RefuseAsync(HttpContext context, State state, ThrottlingRequestInfo request)
	{
		ApplicationLog.WriteInfo($"Request throttled: {request.Method} {request.Path}, user {request.UserId}, {request.RemoteIpAddress}");

		context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
		// Either bound stands in for the other, and with neither no Retry-After is sent. Min 5 and
		// Max 10 give 5 to 10 seconds inclusive. A Max below Min is raised to Min.
		int? minRetryAfter = state.Throttling.MinRetryAfter ?? state.Throttling.MaxRetryAfter;
		if (minRetryAfter != null)
		{
			int maxRetryAfter = Math.Max(minRetryAfter.Value, state.Throttling.MaxRetryAfter ?? minRetryAfter.Value);
			context.Response.Headers.RetryAfter = Random.Shared.Next(minRetryAfter.Value, maxRetryAfter + 1).ToString(CultureInfo.InvariantCulture);
		}

		await context.Response.WriteAsync("Too many requests.", context.RequestAborted);
	}

	private void SettingsChanged(IGlobalAppSettingsSnapshot settings)
	{
		Throttling? throttling = settings.Get<Throttling?>(SettingsKey);
		// A missing Enabled counts as enabled.
		if (throttling == null || throttling.Enabled == false)
		{
			_state = null;
			return;
		}

		ThrottlingRule[] rules = throttling.Rules ?? Array.Empty<ThrottlingRule>();
		var namedFilters = rules.SelectMany(GetFilters).ToHashSet(new ThrottlingRuleFilterEquivalentComparer());
		IEnumerable<ThrottlingRule> defaultRules = (throttling.DefaultRules ?? Array.Empty<ThrottlingRule>())
			.Select(a => a.WithFilters(GetFilters(a).Where(b => !namedFilters.Contains(b)).ToArray()))
			.Where(a => a.Filters.Length > 0);

		_state = new State(
			throttling,
			rules.Concat(defaultRules)
				.Where(a => a.Enabled != false && !a.HasNoLimits())
				.Select(a => new ActiveRule(a))
				.ToArray());
	}

	private static ThrottlingRuleFilter[] GetFilters(ThrottlingRule rule)
	{
		// A configured rule without filters names AllRequests. That lifts only default filters
		// equal to AllRequests, not every default rule.
		return rule.Filters ?? new[] { ThrottlingRuleFilter.AllRequests };
	}

	private sealed record State(Throttling Throttling, ActiveRule[] Rules);

	private sealed class ActiveRule
	{
		private readonly (ThrottlingRuleFilter Filter, Regex? Path)[] _filters;

		public ActiveRule(ThrottlingRule rule)
		{
			Count = new ThrottledRuleRequestCount(rule);
			_filters = GetFilters(rule)
				.Select(a => (a, a.Path == null ? null : new Regex("^" + Regex.Escape(a.Path).Replace("\\*", "[^/]*") + "$", RegexOptions.IgnoreCase)))
				.ToArray();
		}

		public ThrottledRuleRequestCount Count { get; }

		/// <summary>Requests waiting in this rule's queue; changed under the middleware's lock.</summary>
		public int QueueLength { get; set; }

		/// <summary>A filter matches when its type, method and path (where "*" stands for one path segment) are unset or equal the request's.</summary>
		public bool Matches(ThrottlingRequestInfo request)
		{
			return _filters.Any(a =>
				(a.Filter.Type == null || a.Filter.Type == request.Type)
				&& (a.Filter.Method == null || string.Equals(a.Filter.Method, request.Method, StringComparison.OrdinalIgnoreCase))
				&& (a.Path == null || a.Path.IsMatch(request.Path)));
		}
	}

	private sealed class QueuedRequest
	{
		public QueuedRequest(ThrottlingRequestInfo request, ActiveRule[] rules, ActiveRule blockingRule)
		{
			Request = request;
			Rules = rules;
			BlockingRule = blockingRule;
			// The node is made once so that a request can be taken out of the queue without
			// searching it.
			Node = new LinkedListNode<QueuedRequest>(this);
		}

		public ThrottlingRequestInfo Request { get; }
		public ActiveRule[] Rules { get; }
		public ActiveRule BlockingRule { get; }
		public LinkedListNode<QueuedRequest> Node { get; }
		public TaskCompletionSource Admitted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
	}
}
