/*
 * Fixed list of two server profiles. ById looks a profile up by id and falls back to the prod
 * profile, so callers always get a profile back.
 */
using System.Collections.Generic;

namespace SnailPrinter.Ui
{
    internal sealed class ServerProfile
    {
        public const string IdTest = "test";
        public const string IdProd = "prod";
        public const string IdFallback = IdProd;

        public static readonly IReadOnlyList<ServerProfile> All = new List<ServerProfile>
        {
            new ServerProfile(IdTest, "测试服", "https://erp-test.example"),
            new ServerProfile(IdProd, "正式服", "https://erp.example")
        };

        public ServerProfile(string id, string label, string baseUrl)
        {
            Id = id;
            Label = label;
            // Removing the trailing slash keeps DefaultPageUrl free of a double slash and keeps
            // prefix checks against BaseUrl consistent.
            BaseUrl = baseUrl.TrimEnd('/');
        }

        public string Id { get; }
        public string Label { get; }
        public string BaseUrl { get; }
        public string DefaultPageUrl => BaseUrl + "/erp/sale/SalOrderAutoPrint";

        public static ServerProfile ById(string id)
        {
            ServerProfile fallback = null;
            foreach (var profile in All)
            {
                if (profile.Id == id) return profile;
                if (profile.Id == IdFallback) fallback = profile;
            }
            // Example: the id "staging" matches nothing, but the loop has recorded prod, so prod
            // is returned. All[Count-1] is used only when no entry carries IdFallback.
            return fallback ?? All[All.Count - 1];
        }
    }
}
