/*
 * Validates a JSON setup list for an instrument and turns it into SetupList objects, then derives
 * the help pages and setting changes shown to the user. TryParse parses the text and hands the
 * root object to TryRead, which descends through simulators, aircraft, choices, options and
 * properties; each reader stops at the first problem and reports it through its error out
 * parameter. Every text field goes through Req or Opt, which trim it, cap its length and reject
 * control characters. HelpPages and Changes then merge the parsed list with the instrument's
 * registered settings, matching names case-insensitively and filtering notes through Customer
 * before anything is displayed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace InstrumentStudio.Core.Setup
{
    /// <summary>
    /// Stateless helpers; the only shared data are the compiled, read-only patterns and limits
    /// below, so any method can be called in any order.
    /// </summary>
    public static class SetupText
    {
        /// <summary>
        /// Matches the 8-4-4-4-12 hex-digit layout with anchors on both ends, so a value only
        /// passes when nothing else surrounds it; IsUuid trims before matching.
        /// </summary>
        public static readonly Regex Uuid = new Regex(
            @"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// An id starts with a letter or digit and may then hold up to 63 letters, digits,
        /// underscores or hyphens, so 64 characters at most.
        /// </summary>
        private static readonly Regex Id = new Regex(
            @"^[A-Za-z0-9][A-Za-z0-9_-]{0,63}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// The same shape as Id, but dots are also allowed and the total is capped at 40
        /// characters.
        /// </summary>
        private static readonly Regex Version = new Regex(
            @"^[A-Za-z0-9][A-Za-z0-9._-]{0,39}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Variant names may also contain spaces and dots; the first character must still be a
        /// letter or digit, and the total is at most 81 characters.
        /// </summary>
        private static readonly Regex Variant = new Regex(
            @"^[A-Za-z0-9][A-Za-z0-9 _.-]{0,80}$",
            RegexOptions.CultureInvariant);
        private static readonly Regex Email = new Regex(
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Caps the number of rows in propertyHelp and in each properties array, and is also reused
        /// as the length limit for setting names, help names, choice prompts and e-mail text.
        /// </summary>
        public const int MaxProperties = 200;
        /// <summary>
        /// Measured in UTF-16 characters of the raw text, before any parsing happens.
        /// </summary>
        public const int MaxJsonChars = 512000;

        public static bool IsUuid(string s)
        {
            // Leading and trailing whitespace is ignored here, so a padded value still counts as a
            // UUID.
            return s != null && Uuid.IsMatch(s.Trim());
        }

        public static bool IsId(string s)
        {
            return s != null && Id.IsMatch(s);
        }

        public static bool IsEmail(string s)
        {
            var t = s?.Length ?? 0;
            // Null gives length 0 and is rejected; text longer than MaxProperties (200) characters
            // fails before the pattern is tried.
            return t > 0 && t <= MaxProperties && Email.IsMatch(s);
        }

        public static bool IsPlaceholder(string text)
        {
            return !string.IsNullOrWhiteSpace(text)
                && text.TrimStart()
                    .StartsWith("TODO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// On success list holds the result and error is empty; on failure list is null and error
        /// holds one user-facing sentence.
        /// </summary>
        public static bool TryParse(string json, out SetupList list, out string error)
        {
            list = null;
            error = "";
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "The setup list is empty.";
                return false;
            }
            // The size is checked before parsing, so oversized text is never handed to the JSON
            // parser.
            if (json.Length > MaxJsonChars)
            {
                error = "The setup list is too large.";
                return false;
            }
            try
            {
                // The document is disposed when this block ends, so TryRead must finish copying
                // every value into plain objects before returning.
                using (var doc = JsonDocument.Parse(json))
                {
                    // A top-level array or scalar is rejected here, because TryRead looks up named
                    // properties on the root.
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        error = "The setup list must be a JSON object.";
                        return false;
                    }
                    return TryRead(doc.RootElement, out list, out error);
                }
            }
            catch (JsonException)
            {
                error = "The setup list is not valid JSON.";
                return false;
            }
        }

        /// <summary>
        /// Fields are checked in a fixed order: format, listVersion, instrument, title,
        /// propertyHelp, then simulators. Only the first failure is reported, and list stays null
        /// unless every check passes.
        /// </summary>
        public static bool TryRead(JsonElement root, out SetupList list, out string error)
        {
            list = null;
            error = "";
            JsonElement formatEl;
            int format;
            // The number must fit in an int and equal 1 exactly; a missing value, a string "1" or
            // 2 all produce the same error.
            if (!root.TryGetProperty("format", out formatEl)
                || formatEl.ValueKind != JsonValueKind.Number
                || !formatEl.TryGetInt32(out format)
                || format != 1)
            {
                error = "format must be 1.";
                return false;
            }
            string listVersion;
            // Req already trims and limits the value to 40 characters, and the Version pattern
            // then checks which characters are allowed.
            if (!Req(root, "listVersion", out listVersion, 40)
                || !Version.IsMatch(listVersion))
            {
                error = "listVersion is a short version or date.";
                return false;
            }
            string instrument;
            // Req allows up to 80 characters, but only a 36-character UUID passes IsUuid.
            if (!Req(root, "instrument", out instrument, 80)
                || !IsUuid(instrument))
            {
                error = "instrument is the instrument UUID.";
                return false;
            }
            string title;
            if (!Req(root, "title", out title, 120))
            {
                error = "title is the instrument name.";
                return false;
            }
            JsonElement helpEl;
            if (!root.TryGetProperty("propertyHelp", out helpEl))
            {
                // A missing propertyHelp becomes a default element whose kind is Undefined, which
                // ReadHelp accepts as an empty list.
                helpEl = default(JsonElement);
            }
            List<SetupPropertyHelp> pageHelp;
            if (!ReadHelp(helpEl, out pageHelp, out error))
            {
                return false;
            }
            JsonElement simsEl;
            // Between 1 and 20 simulators are required; an empty array, a non-array or 21 entries
            // all give this error.
            if (!root.TryGetProperty("simulators", out simsEl)
                || simsEl.ValueKind != JsonValueKind.Array
                || simsEl.GetArrayLength() > 20
                || simsEl.GetArrayLength() == 0)
            {
                error = "simulators needs at least one simulator.";
                return false;
            }
            var sims = new List<SetupSimulator>();
            // Simulator ids must be unique ignoring case, so "Msfs" and "MSFS" count as the same
            // id.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var simEl in simsEl.EnumerateArray())
            {
                SetupSimulator sim;
                if (!ReadSim(simEl, out sim, out error))
                {
                    return false;
                }
                if (!seenIds.Add(sim.Id))
                {
                    error = "Each simulator id is used once.";
                    return false;
                }
                sims.Add(sim);
            }
            // Format is set to 1 directly because the check above accepts no other value.
            list = new SetupList
            {
                Format = 1,
                ListVersion = listVersion,
                Instrument = instrument.Trim(),
                Title = title,
                PropertyHelp = pageHelp,
                Simulators = sims
            };
            return true;
        }

        /// <summary>
        /// Produces an empty list, not null, when the section is absent or JSON null, so callers
        /// can loop over PropertyHelp without a null check.
        /// </summary>
        private static bool ReadHelp(JsonElement el,
            out List<SetupPropertyHelp> help, out string error)
        {
            help = new List<SetupPropertyHelp>();
            error = "";
            if (el.ValueKind == JsonValueKind.Undefined ||
                el.ValueKind == JsonValueKind.Null)
            {
                return true;
            }
            if (el.ValueKind != JsonValueKind.Array ||
                el.GetArrayLength() > MaxProperties)
            {
                error = "propertyHelp is a list of settings.";
                return false;
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in el.EnumerateArray())
            {
                string name;
                // Help names may be up to MaxProperties (200) characters and are trimmed before
                // the duplicate check below, which ignores case.
                if (!Req(row, "name", out name, MaxProperties))
                {
                    error = "Each help row needs the user_prop_add name.";
                    return false;
                }
                if (!seen.Add(name))
                {
                    error = "Each help name is used once.";
                    return false;
                }
                // Opt returns "" for a missing field and null for a bad one, so only null means
                // failure here.
                string about = Opt(row, "about", 2000);
                string mapsTo = Opt(row, "mapsTo", 2000);
                if (about == null || mapsTo == null)
                {
                    error = "Help text is too long.";
                    return false;
                }
                help.Add(new SetupPropertyHelp { Name = name, About = about, MapsTo = mapsTo });
            }
            return true;
        }

        /// <summary>
        /// The aircraft list must hold 1 to 40 entries, and both aircraft ids and variant names
        /// must be unique inside this simulator.
        /// </summary>
        private static bool ReadSim(JsonElement el,
            out SetupSimulator sim, out string error)
        {
            sim = new SetupSimulator();
            error = "";
            string id;
            if (!Req(el, "id", out id, 64) || !IsId(id))
            {
                error = "A simulator id is a short name.";
                return false;
            }
            string name;
            if (!Req(el, "name", out name, 80))
            {
                error = "A simulator needs a name.";
                return false;
            }
            JsonElement acEl;
            if (!el.TryGetProperty("aircraft", out acEl)
                || acEl.ValueKind != JsonValueKind.Array
                || acEl.GetArrayLength() > 40
                || acEl.GetArrayLength() == 0)
            {
                error = "Each simulator needs at least one aircraft.";
                return false;
            }
            var acs = new List<SetupAircraft>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This set is shared by all aircraft of one simulator, so the same variant name under
            // two aircraft is rejected, while repeating it under another simulator is allowed.
            var seenVariants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var acItem in acEl.EnumerateArray())
            {
                SetupAircraft ac;
                if (!ReadAircraft(acItem, out ac, out error))
                {
                    return false;
                }
                if (!seenIds.Add(ac.Id))
                {
                    error = "Each aircraft id is used once.";
                    return false;
                }
                foreach (string v in ac.Variants)
                {
                    if (!seenVariants.Add(v))
                    {
                        error = "Each aircraft variant is listed once.";
                        return false;
                    }
                }
                acs.Add(ac);
            }
            sim = new SetupSimulator { Id = id, Name = name, Aircraft = acs };
            return true;
        }

        /// <summary>
        /// Reads id, name, source, verified, notes, variants, properties and choices in that order
        /// and stops at the first failure. The properties field is required, but choices and
        /// variants may be absent.
        /// </summary>
        private static bool ReadAircraft(JsonElement el,
            out SetupAircraft aircraft, out string error)
        {
            aircraft = new SetupAircraft();
            error = "";
            string id;
            if (!Req(el, "id", out id, 64) || !IsId(id))
            {
                error = "An aircraft id is a short name.";
                return false;
            }
            string name;
            if (!Req(el, "name", out name, 120))
            {
                error = "An aircraft needs a name.";
                return false;
            }
            JsonElement sourceEl;
            // The source must be a JSON string accepted by SetupSources.IsKnown; the stored value
            // is the raw string, not a trimmed copy.
            if (!el.TryGetProperty("source", out sourceEl)
                || sourceEl.ValueKind != JsonValueKind.String
                || !SetupSources.IsKnown(sourceEl.GetString()))
            {
                error = "source is \"tested\" or \"community\".";
                return false;
            }
            // Verified stays null when absent, which Changes treats as verified unless a property
            // says otherwise.
            bool? verified;
            if (!ReadVerified(el, out verified, out error))
            {
                return false;
            }
            // Notes are optional: an absent note becomes "", and a note that is too long or is not
            // a string fails.
            string note = Opt(el, "note", 400);
            if (note == null)
            {
                error = "An aircraft note is too long.";
                return false;
            }
            string summaryNote = Opt(el, "summaryNote", 500);
            if (summaryNote == null)
            {
                error = "An aircraft summary note is too long.";
                return false;
            }
            List<string> variants;
            if (!ReadVariants(el, out variants, out error))
            {
                return false;
            }
            List<SetupProperty> props;
            // Unlike help and choices, the properties key must be present; an empty array is
            // accepted.
            if (!ReadProps(el, "properties", out props, out error))
            {
                return false;
            }
            List<SetupChoice> choices;
            if (!ReadChoices(el, out choices, out error))
            {
                return false;
            }
            aircraft = new SetupAircraft
            {
                Id = id, Name = name, Variants = variants,
                Source = sourceEl.GetString(), Verified = verified, Note = note,
                SummaryNote = summaryNote,
                Properties = props, Choices = choices
            };
            return true;
        }

        /// <summary>
        /// A missing or null variants field gives an empty list; otherwise up to 24 strings are
        /// allowed.
        /// </summary>
        private static bool ReadVariants(JsonElement el,
            out List<string> variants, out string error)
        {
            variants = new List<string>();
            error = "";
            JsonElement el2;
            if (!el.TryGetProperty("variants", out el2)
                || el2.ValueKind == JsonValueKind.Undefined
                || el2.ValueKind == JsonValueKind.Null)
            {
                return true;
            }
            if (el2.ValueKind != JsonValueKind.Array
                || el2.GetArrayLength() > 24)
            {
                error = "variants is a short list of aircraft names.";
                return false;
            }
            foreach (var vEl in el2.EnumerateArray())
            {
                if (vEl.ValueKind != JsonValueKind.String)
                {
                    error = "A variant is the aircraft's name.";
                    return false;
                }
                // Each variant is trimmed before matching, so " A320 " is stored as "A320"; an
                // empty or whitespace-only string fails the pattern.
                string v = (vEl.GetString() ?? "").Trim();
                if (!Variant.IsMatch(v))
                {
                    error = "A variant name has letters, digits, spaces, or _ . -";
                    return false;
                }
                variants.Add(v);
            }
            return true;
        }

        /// <summary>
        /// Up to 12 choices, each with a unique id (ignoring case), a prompt, and 1 to 16 options
        /// whose ids are unique within that choice.
        /// </summary>
        private static bool ReadChoices(JsonElement el,
            out List<SetupChoice> choices, out string error)
        {
            choices = new List<SetupChoice>();
            error = "";
            JsonElement chEl;
            if (!el.TryGetProperty("choices", out chEl)
                || chEl.ValueKind == JsonValueKind.Undefined
                || chEl.ValueKind == JsonValueKind.Null)
            {
                return true;
            }
            if (chEl.ValueKind != JsonValueKind.Array
                || chEl.GetArrayLength() > 12)
            {
                error = "choices is a short list.";
                return false;
            }
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var chItem in chEl.EnumerateArray())
            {
                string id;
                if (!Req(chItem, "id", out id, 64) || !IsId(id))
                {
                    error = "A choice id is a short name.";
                    return false;
                }
                if (!seenIds.Add(id))
                {
                    error = "Each choice id is used once.";
                    return false;
                }
                string prompt;
                if (!Req(chItem, "prompt", out prompt, MaxProperties))
                {
                    error = "A choice needs a prompt.";
                    return false;
                }
                JsonElement optEl;
                if (!chItem.TryGetProperty("options", out optEl)
                    || optEl.ValueKind != JsonValueKind.Array
                    || optEl.GetArrayLength() > 16
                    || optEl.GetArrayLength() == 0)
                {
                    error = "A choice needs at least one option.";
                    return false;
                }
                var opts = new List<SetupOption>();
                // Option ids only need to be unique within their own choice; two choices may both
                // have an option called "on".
                var seenOpts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var oEl in optEl.EnumerateArray())
                {
                    string oid;
                    if (!Req(oEl, "id", out oid, 64) || !IsId(oid))
                    {
                        error = "An option id is a short name.";
                        return false;
                    }
                    if (!seenOpts.Add(oid))
                    {
                        error = "Each option id is used once.";
                        return false;
                    }
                    string label;
                    if (!Req(oEl, "label", out label, 120))
                    {
                        error = "An option needs a label.";
                        return false;
                    }
                    List<SetupProperty> props;
                    // Each option carries its own properties array, which is required and is
                    // checked the same way as the aircraft's own properties.
                    if (!ReadProps(oEl, "properties", out props, out error))
                    {
                        return false;
                    }
                    opts.Add(new SetupOption { Id = oid, Label = label, Properties = props });
                }
                choices.Add(new SetupChoice { Id = id, Prompt = prompt, Options = opts });
            }
            return true;
        }

        /// <summary>
        /// The field name is a parameter so the same reader serves aircraft properties and option
        /// properties; error messages include it.
        /// </summary>
        private static bool ReadProps(JsonElement el, string field,
            out List<SetupProperty> props, out string error)
        {
            props = new List<SetupProperty>();
            error = "";
            JsonElement propsEl;
            // A missing field is an error here, unlike the optional sections handled by ReadHelp,
            // ReadVariants and ReadChoices.
            if (!el.TryGetProperty(field, out propsEl))
            {
                error = field + " is required.";
                return false;
            }
            if (propsEl.ValueKind != JsonValueKind.Array
                || propsEl.GetArrayLength() > MaxProperties)
            {
                error = field + " is a list of name and value.";
                return false;
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pEl in propsEl.EnumerateArray())
            {
                string n;
                if (!Req(pEl, "name", out n, MaxProperties))
                {
                    error = "Each setting needs the user_prop_add name.";
                    return false;
                }
                // Names are trimmed by Req and compared ignoring case, so "Gain" and " gain" count
                // as a duplicate.
                if (!seen.Add(n))
                {
                    error = "Each setting name is used once.";
                    return false;
                }
                JsonElement valEl;
                if (!pEl.TryGetProperty("value", out valEl)
                    || valEl.ValueKind != JsonValueKind.String)
                {
                    error = "Each setting needs a value.";
                    return false;
                }
                // The value is not trimmed and may be empty; only values that are JSON strings are
                // accepted, so a number such as 5 fails.
                string val = valEl.GetString() ?? "";
                // Values may be up to 4000 characters and, unlike other text, may contain newline,
                // carriage return and tab; any other control character gives this same message.
                if (val.Length > 4000 || HasBadControl(val, true))
                {
                    error = "A setting value is too long.";
                    return false;
                }
                bool? v;
                if (!ReadVerified(pEl, out v, out error))
                {
                    return false;
                }
                string note = Opt(pEl, "note", 400);
                if (note == null)
                {
                    error = "A setting note is too long.";
                    return false;
                }
                string summaryNote = Opt(pEl, "summaryNote", 500);
                if (summaryNote == null)
                {
                    error = "A setting summary note is too long.";
                    return false;
                }
                props.Add(new SetupProperty { Name = n, Value = val, Verified = v,
                    Note = note, SummaryNote = summaryNote });
            }
            return true;
        }

        /// <summary>
        /// Three states result: null when absent or JSON null, true or false when given; any other
        /// kind, such as the string "true", is an error.
        /// </summary>
        private static bool ReadVerified(JsonElement el,
            out bool? verified, out string error)
        {
            verified = null;
            error = "";
            JsonElement v;
            if (!el.TryGetProperty("verified", out v)
                || v.ValueKind == JsonValueKind.Undefined
                || v.ValueKind == JsonValueKind.Null)
            {
                return true;
            }
            if (v.ValueKind != JsonValueKind.True && v.ValueKind != JsonValueKind.False)
            {
                error = "verified is true or false.";
                return false;
            }
            verified = v.GetBoolean();
            return true;
        }

        /// <summary>
        /// Accepts only a string property; the trimmed text must be 1 to max characters long with
        /// no control characters, newlines included. On failure text may already hold the trimmed
        /// value, so callers must check the result.
        /// </summary>
        private static bool Req(JsonElement el, string name, out string text, int max)
        {
            text = "";
            JsonElement val;
            if (!el.TryGetProperty(name, out val) || val.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            text = (val.GetString() ?? "").Trim();
            return text.Length > 0 && text.Length <= max && !HasBadControl(text, false);
        }

        /// <summary>
        /// Returns "" when the field is missing or JSON null, and null when it is not a string, is
        /// longer than max after trimming, or contains a control character.
        /// </summary>
        private static string Opt(JsonElement el, string name, int max)
        {
            JsonElement val;
            if (!el.TryGetProperty(name, out val)
                || val.ValueKind == JsonValueKind.Undefined
                || val.ValueKind == JsonValueKind.Null)
            {
                return "";
            }
            if (val.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var text = (val.GetString() ?? "").Trim();
            if (text.Length > max || HasBadControl(text, false))
            {
                return null;
            }
            return text;
        }

        /// <summary>
        /// char.IsControl covers the C0 range, DEL and the C1 range; allowNewlines exempts only \n,
        /// \r and \t.
        /// </summary>
        private static bool HasBadControl(string text, bool allowNewlines)
        {
            return text.Any(c => char.IsControl(c)
                && !(allowNewlines && (c == '\n' || c == '\r' || c == '\t')));
        }

        /// <summary>
        /// Returns the spelling used by the instrument's own setting when one matches ignoring
        /// case, so a list entry "volume" becomes "Volume" if that is the registered name;
        /// otherwise the list's spelling is kept.
        /// </summary>
        public static string RegisteredKey(string listName,
            IReadOnlyList<InstrumentSetting> settings)
        {
            foreach (var s in settings)
            {
                if (s.Name.Equals(listName, StringComparison.OrdinalIgnoreCase))
                {
                    return s.Name;
                }
            }
            return listName;
        }

        /// <summary>
        /// Builds one page per distinct setting name in the instrument's order, then appends pages
        /// for help rows that match no setting. A null list is treated as having no help rows.
        /// </summary>
        public static IReadOnlyList<HelpPage> HelpPages(SetupList list,
            IReadOnlyList<InstrumentSetting> settings)
        {
            var known = list?.PropertyHelp ?? Array.Empty<SetupPropertyHelp>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pages = new List<HelpPage>();
            foreach (var setting in settings)
            {
                // Blank names and repeated names (ignoring case) are skipped, so each name yields
                // one page.
                if (string.IsNullOrWhiteSpace(setting.Name) || !seen.Add(setting.Name))
                {
                    continue;
                }
                SetupPropertyHelp fromList = null;
                foreach (var row in known)
                {
                    if (row.Name.Equals(setting.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        fromList = row;
                        break;
                    }
                }
                pages.Add(new HelpPage(setting.Name,
                    About(setting.Description, fromList?.About),
                    Shown(fromList?.MapsTo)));
            }
            // The seen set now holds every setting name, so only list rows without a matching
            // setting are added here.
            foreach (var extra in known)
            {
                if (!string.IsNullOrWhiteSpace(extra.Name) && seen.Add(extra.Name))
                {
                    pages.Add(new HelpPage(extra.Name,
                        Shown(extra.About), Shown(extra.MapsTo)));
                }
            }
            return pages;
        }

        private static string About(string fromInstrument, string fromList)
        {
            if (!string.IsNullOrWhiteSpace(fromInstrument) && !IsPlaceholder(fromInstrument))
            {
                return fromInstrument.Trim();
            }
            return Shown(fromList);
        }

        /// <summary>
        /// Display text goes through the same filter as Customer.
        /// </summary>
        public static string Shown(string text)
        {
            return Customer(text);
        }

        /// <summary>
        /// Returns null for text that should not be shown, one of two fixed sentences for certain
        /// recognised phrases, or otherwise the trimmed text. Callers treat null as "nothing to
        /// show".
        /// </summary>
        public static string Customer(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || IsPlaceholder(text))
            {
                return null;
            }
            var t = text.Trim();
            // Text containing any of these phrases is hidden completely; this check runs before
            // the replacements below.
            if (t.Contains("not yet flight-tested", StringComparison.OrdinalIgnoreCase)
                || t.Contains("hasn't been checked", StringComparison.OrdinalIgnoreCase)
                || t.Contains("live-verified", StringComparison.OrdinalIgnoreCase)
                || t.Contains("config.lua", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Any text mentioning the default is replaced by a fixed sentence rather than shown as
            // written.
            if (t.Contains("code default", StringComparison.OrdinalIgnoreCase))
            {
                return "This is the usual setting.";
            }
            // Needs both parts: the word Crossfill in any case, plus either upper-case CHNL or
            // channel in any case.
            if (t.Contains("Crossfill", StringComparison.OrdinalIgnoreCase)
                && (t.Contains("CHNL", StringComparison.Ordinal)
                    || t.Contains("channel", StringComparison.OrdinalIgnoreCase)))
            {
                return "The two units share this channel.";
            }
            if (LooksInternal(t))
            {
                return null;
            }
            return t;
        }

        /// <summary>
        /// Returns true when the text contains any of a fixed set of markers; all are matched
        /// ignoring case except one, which must match exactly.
        /// </summary>
        private static bool LooksInternal(string text)
        {
            return text.Contains("RealityXP", StringComparison.OrdinalIgnoreCase)
                || text.Contains(".ini", StringComparison.OrdinalIgnoreCase)
                || text.Contains("not a saved", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Reginald", StringComparison.Ordinal)
                || text.Contains("working tree", StringComparison.OrdinalIgnoreCase)
                || text.Contains("pushed ", StringComparison.OrdinalIgnoreCase)
                || text.Contains("commit", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Always returns two paragraphs separated by a blank line, using fallback sentences when
        /// About or MapsTo is null; for example MapsTo "pitch" gives "It usually follows: pitch".
        /// </summary>
        public static string HelpBody(HelpPage page)
        {
            var about = page.About ?? "What this does is not written yet.";
            var after = page.MapsTo == null
                ? "What it usually follows in the simulator is not written yet."
                : "It usually follows: " + page.MapsTo;
            return about + "\n\n" + after;
        }

        /// <summary>
        /// Gathers the aircraft's base properties first and then the properties of each chosen
        /// option, keyed by registered setting name ignoring case, so an option's value replaces a
        /// base value for the same setting. Choices with no pick, or a pick that matches no option
        /// id, add nothing.
        /// </summary>
        public static IReadOnlyList<SetupChange> Changes(SetupAircraft aircraft,
            IReadOnlyDictionary<string, string> choices,
            IReadOnlyList<InstrumentSetting> settings)
        {
            var map = new Dictionary<string, SetupChange>(StringComparer.OrdinalIgnoreCase);
            void Add(SetupProperty p)
            {
                var key = RegisteredKey(p.Name, settings);
                var ok = !IsPlaceholder(p.Name) && !IsPlaceholder(p.Value);
                // A property's own flag wins; when it is unset, the aircraft's flag applies, and
                // an aircraft flag left null also counts as verified.
                var verified = p.Verified == true
                    || (p.Verified == null && aircraft.Verified != false);
                // Assigning through the indexer overwrites an earlier entry with the same key
                // instead of throwing, which the option override relies on.
                map[key] = new SetupChange(key, p.Value, ok, verified,
                    Shown(p.Note), Shown(p.SummaryNote));
            }
            foreach (var p in aircraft.Properties)
            {
                Add(p);
            }
            foreach (var ch in aircraft.Choices)
            {
                string pick;
                // The lookup uses the choices dictionary's own comparer, while the option id
                // comparison below ignores case.
                if (choices.TryGetValue(ch.Id, out pick))
                {
                    SetupOption opt = null;
                    foreach (var o in ch.Options)
                    {
                        if (o.Id.Equals(pick, StringComparison.OrdinalIgnoreCase))
                        {
                            opt = o;
                            break;
                        }
                    }
                    if (opt != null)
                    {
                        foreach (var p in opt.Properties)
                        {
                            Add(p);
                        }
                    }
                }
            }
            return map.Values.ToList();
        }

        /// <summary>
        /// Copies every entry of values into target, keeping the spelling from values. A target key
        /// that differs only in letter case is removed first, so "Volume"=3 in target and
        /// "volume"=5 in values leave only "volume"=5.
        /// </summary>
        public static void ApplyTo(IDictionary<string, string> target,
            IReadOnlyDictionary<string, string> values)
        {
            foreach (var kv in values)
            {
                string exact = null;
                foreach (var k in target.Keys)
                {
                    // Only a key that differs in case is collected; an identical key needs no
                    // removal because the assignment below overwrites it. The loop stops at the
                    // first such key, and the break comes before target is changed, so the key
                    // collection is not modified while it is being enumerated.
                    if (k.Equals(kv.Key, StringComparison.OrdinalIgnoreCase) && k != kv.Key)
                    {
                        exact = k;
                        break;
                    }
                }
                if (exact != null)
                {
                    target.Remove(exact);
                }
                target[kv.Key] = kv.Value;
            }
        }
    }
}
