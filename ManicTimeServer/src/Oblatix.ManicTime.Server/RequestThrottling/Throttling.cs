/*
 * Holds the throttling settings and counts the requests running under each rule.
 * ThrottlingRequestInfo.Create describes a request once from the HTTP context. That request is
 * then checked against a rule's ThrottledRuleRequestCount with CanAdd, recorded with Add while it
 * runs, and taken out with Remove when it ends. All three calls must see the same request info so
 * the user and IP counts go back down. Throttling and ThrottlingRule only carry configured values,
 * with null meaning a setting or limit is not given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.RequestThrottling
{
    /// <summary>
    /// Live counters for one rule: the total, plus counts per user id and per remote IP, each kept
    /// only when the rule sets that limit. It does no locking, so callers that share an instance
    /// across requests must serialize CanAdd, Add and Remove.
    /// </summary>
    public class ThrottledRuleRequestCount
    {
        public ThrottlingRule Rule { get; }
        public int TotalRequestCount { get; set; }
        public Dictionary<int, int> RequestCountByUser { get; }
        public Dictionary<IPAddress, int> RequestCountByIp { get; }

        public ThrottledRuleRequestCount(ThrottlingRule rule)
        {
            Rule = rule;
            TotalRequestCount = 0;
            RequestCountByUser = new Dictionary<int, int>();
            RequestCountByIp = new Dictionary<IPAddress, int>();
        }

        public bool CanAdd(ThrottlingRequestInfo request)
        {
            // A null MaxConcurrency makes this lifted comparison false, so the total is then
            // unlimited; with a limit of 4 and 4 running, a fifth request is refused.
            if (TotalRequestCount >= Rule.MaxConcurrency)
            {
                return false;
            }

            if (Rule.MaxConcurrencyPerUser.HasValue)
            {
                // A user with no entry counts as having 0 running requests.
                var userCount = RequestCountByUser.GetValueOrDefault(request.UserId);
                if (userCount >= Rule.MaxConcurrencyPerUser)
                {
                    return false;
                }
            }

            if (Rule.MaxConcurrencyPerIp.HasValue)
            {
                var ipCount = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress);
                if (ipCount >= Rule.MaxConcurrencyPerIp)
                {
                    return false;
                }
            }

            return true;
        }

        public void Add(ThrottlingRequestInfo request)
        {
            TotalRequestCount += 1;

            if (Rule.MaxConcurrencyPerUser.HasValue)
            {
                // The per-user and per-IP maps are filled only for limits the rule has, matching
                // the checks in CanAdd and Remove.
                RequestCountByUser[request.UserId] = RequestCountByUser.GetValueOrDefault(request.UserId) + 1;
            }

            if (Rule.MaxConcurrencyPerIp.HasValue)
            {
                RequestCountByIp[request.RemoteIpAddress] = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress) + 1;
            }
        }

        public void Remove(ThrottlingRequestInfo request)
        {
            TotalRequestCount -= 1;

            if (Rule.MaxConcurrencyPerUser.HasValue)
            {
                var userCount = RequestCountByUser.GetValueOrDefault(request.UserId);
                // An entry that drops to zero is removed rather than kept at 0, so the maps hold
                // only users and addresses with requests still running.
                if (userCount == 1)
                {
                    RequestCountByUser.Remove(request.UserId);
                }
                else
                {
                    RequestCountByUser[request.UserId] = userCount - 1;
                }
            }

            if (Rule.MaxConcurrencyPerIp.HasValue)
            {
                var ipCount = RequestCountByIp.GetValueOrDefault(request.RemoteIpAddress);
                if (ipCount == 1)
                {
                    RequestCountByIp.Remove(request.RemoteIpAddress);
                }
                else
                {
                    RequestCountByIp[request.RemoteIpAddress] = ipCount - 1;
                }
            }
        }
    }

    /// <summary>
    /// Throttling settings as configured; nullable values stay null when not given, and
    /// DefaultRules and Rules are kept as passed.
    /// </summary>
    public class Throttling
    {
        public bool? Enabled { get; }
        public int? MinRetryAfter { get; }
        public int? MaxRetryAfter { get; }
        public ThrottlingRule[] DefaultRules { get; }
        public ThrottlingRule[] Rules { get; }

        public Throttling(bool? enabled, int? minRetryAfter, int? maxRetryAfter, ThrottlingRule[] defaultRules, ThrottlingRule[] rules)
        {
            Enabled = enabled;
            MinRetryAfter = minRetryAfter;
            MaxRetryAfter = maxRetryAfter;
            DefaultRules = defaultRules;
            Rules = rules;
        }
    }

    /// <summary>
    /// What throttling needs to know of one HTTP request, captured once so Add and Remove see the
    /// same values.
    /// </summary>
    public class ThrottlingRequestInfo
    {
        public string Method { get; }
        public string Path { get; }
        public HttpRequestType Type { get; }
        public IPAddress RemoteIpAddress { get; }
        public int UserId { get; }

        public ThrottlingRequestInfo(string method, string path, HttpRequestType type, IPAddress remoteIpAddress, int userId)
        {
            Method = method;
            Path = path;
            Type = type;
            RemoteIpAddress = remoteIpAddress;
            UserId = userId;
        }

        public static ThrottlingRequestInfo Create(HttpContext context, RequestStore requestStore)
        {
            // Requests without a signed-in user get user id 0, so all of them share one per-user
            // count.
            return new ThrottlingRequestInfo(context.Request.Method, context.Request.Path,
                GetRequestType(context.Request), context.Connection.RemoteIpAddress!, requestStore.User?.UserId ?? 0);
        }

        static HttpRequestType GetRequestType(HttpRequest request)
        {
            // Api is checked before Js, so a request matching both is counted as Api.
            if (ApiHelper.IsApiRequest(request)) return HttpRequestType.Api;
            if (ApiHelper.IsJavascriptRequest(request)) return HttpRequestType.Js;
            return HttpRequestType.Other;
        }
    }

    /// <summary>
    /// A throttling rule: which requests it covers and its limits, each null when not set.
    /// </summary>
    public class ThrottlingRule
    {
        public bool? Enabled { get; }
        public ThrottlingRuleFilter[] Filters { get; }
        public int? MaxConcurrency { get; }
        public int? MaxConcurrencyPerUser { get; }
        public int? MaxConcurrencyPerIp { get; }
        public int? MaxQueueLength { get; }

        public ThrottlingRule(bool? enabled, ThrottlingRuleFilter[] filters, int? maxConcurrency, int? maxConcurrencyPerUser, int? maxConcurrencyPerIp, int? maxQueueLength)
        {
            Enabled = enabled;
            Filters = filters;
            MaxConcurrency = maxConcurrency;
            MaxConcurrencyPerUser = maxConcurrencyPerUser;
            MaxConcurrencyPerIp = maxConcurrencyPerIp;
            MaxQueueLength = maxQueueLength;
        }

        /// <summary>
        /// Returns a copy with other filters; the original stays unchanged since its properties are
        /// read-only.
        /// </summary>
        public ThrottlingRule WithFilters(ThrottlingRuleFilter[] filters)
        {
            return new ThrottlingRule(Enabled, filters, MaxConcurrency, MaxConcurrencyPerUser, MaxConcurrencyPerIp, MaxQueueLength);
        }

        public bool HasNoLimits()
        {
            // Enabled is not part of this check, so a disabled rule that sets a limit still
            // reports having limits.
            return MaxConcurrency == null && MaxConcurrencyPerUser == null && MaxConcurrencyPerIp == null && MaxQueueLength == null;
        }
    }

    public class ThrottlingRuleFilter
    {
        /// <summary>
        /// Shared filter with type, method and path all null.
        /// </summary>
        public static readonly ThrottlingRuleFilter AllRequests = new ThrottlingRuleFilter(null, null, null);
        public HttpRequestType? Type { get; }
        public string? Method { get; }
        public string? Path { get; }

        public ThrottlingRuleFilter(HttpRequestType? type, string? method, string? path)
        {
            Type = type;
            Method = method;
            Path = path;
        }
    }

    /// <summary>
    /// Compares filters by content rather than by reference, for use as a key comparer in
    /// dictionaries or sets.
    /// </summary>
    public class ThrottlingRuleFilterEquivalentComparer : IEqualityComparer<ThrottlingRuleFilter>
    {
        public bool Equals(ThrottlingRuleFilter? x, ThrottlingRuleFilter? y)
        {
            // Method and path compare ordinally ignoring case, and null equals only null: (Api,
            // "GET", "/a") and (Api, "get", "/A") are equal, while (Api, null, "/a") and (Api,
            // "GET", "/a") are not.
            return x == y || (x != null && y != null && x.Type == y.Type && EqualIgnoringCase(x.Method, y.Method) && EqualIgnoringCase(x.Path, y.Path));
        }

        public int GetHashCode(ThrottlingRuleFilter obj)
        {
            // Hashes method and path case-insensitively, matching Equals so that equal filters
            // give equal hash codes.
            return (obj.Type, obj.Method?.GetHashCode(StringComparison.OrdinalIgnoreCase), obj.Path?.GetHashCode(StringComparison.OrdinalIgnoreCase)).GetHashCode();
        }

        static bool EqualIgnoringCase(string? first, string? second)
        {
            return (first == null && second == null) || (first != null && second != null && first.Equals(second, StringComparison.OrdinalIgnoreCase));
        }
    }
}
