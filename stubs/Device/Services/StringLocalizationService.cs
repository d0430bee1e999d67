// Stand-in for the controller firmware's string localization (Ehmi): a table of texts by language
// code and text id, read at start from Data/StringLocalization.txt (one "language<TAB>id<TAB>text"
// a line) and changed by SetStringResource.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evlarel.Services.Ehmi.Services;

namespace DeviceStub
{
    public class StringLocalizationService : IStringLocalizationService
    {
        private readonly Dictionary<string, Dictionary<string, string>> texts = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Data", "StringLocalization.txt"))
            .Select(l => l.Split('\t')).Where(f => f.Length == 3).GroupBy(f => f[0]).ToDictionary(g => g.Key, g => g.ToDictionary(f => f[1], f => f[2]));

        public ErrorCode GetStringResource(string languageId, string id, out string text)
        {
            text = null;
            lock (texts)
            {
                if (!texts.TryGetValue(languageId ?? "", out var language)) return ErrorCode.UnknownLanguage;
                return language.TryGetValue(id ?? "", out text) ? ErrorCode.None : ErrorCode.UnknownId;
            }
        }

        public ErrorCode SetStringResource(string languageId, string id, string text)
        {
            lock (texts)
            {
                if (!texts.TryGetValue(languageId ?? "", out var language)) texts[languageId ?? ""] = language = new Dictionary<string, string>();
                language[id ?? ""] = text;
            }
            return ErrorCode.None;
        }
    }
}
