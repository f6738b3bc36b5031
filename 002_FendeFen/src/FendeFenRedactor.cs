using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FendeFen
{
    /// <summary>
    /// The redaction engine. Pure: text and options in, a <see cref="RedactionResult"/> out.
    /// Known values are replaced by their placeholders; whatever still looks like a name, an
    /// address or a number is reported as residue and left in place.
    /// </summary>
    public static class FendeFenRedactor
    {
        private static readonly HashSet<string> Common = new HashSet<string>((
            // sentence openers, pronouns, articles, prepositions, conjunctions
            "The This That These Those There Here Then Thus Hence However Therefore Furthermore Moreover "
            + "Accordingly Notwithstanding Whereas Where When Whether While Which Who Whom Whose What Why How "
            + "If Unless Until Upon Under Unto Within Without With For From Further In Into On Onto Of Off Out "
            + "Over At By To As An And Or Nor But Not No Yes Any All Each Every Either Neither Both Such Other "
            + "Some None One Two Three Four Five Six Seven Eight Nine Ten First Second Third Fourth Fifth Last "
            + "Final It Its We Our Us You Your He She His Her They Their Them Is Are Was Were Be Been Being "
            + "Has Have Had Do Does Did Shall Should Will Would May Might Must Can Could Please Dear Kind "
            + "Regards Sincerely Yours Re Subject Note Notes Page Annex Appendix Schedule Exhibit Attachment "
            + "Enclosure Also After Before During Between Among Against About Above Below Except Including "
            + "Only Save Pursuant According Regarding Concerning Following Prior "
            // months and days
            + "January February March April June July August September October November December "
            + "Monday Tuesday Wednesday Thursday Friday Saturday Sunday "
            // the ordinary words of legal text
            + "Agreement Contract Contracts Party Parties Article Articles Section Sections Clause Clauses "
            + "Paragraph Chapter Part Preamble Recital Recitals Definitions Definition Term Terms Condition "
            + "Conditions General Special Purpose Matter Scope Object Price Payment Payments Fee Fees "
            + "Invoice Tax Taxes Amount Costs Expenses Interest Penalty Damages Liability Indemnity Warranty "
            + "Warranties Guarantee Insurance Termination Duration Effective Date Commencement Notice "
            + "Notices Confidentiality Confidential Information Data Personal Protection Privacy Intellectual "
            + "Property Rights Right Obligations Obligation Duties Breach Default Remedies Force Majeure "
            + "Dispute Disputes Resolution Governing Law Laws Jurisdiction Court Courts Arbitration Tribunal "
            + "Judge Judgment Decision Ruling Order Claim Claims Claimant Plaintiff Defendant Respondent "
            + "Appellant Appeal Lawsuit Proceedings Case Evidence Witness Expert Attorney Lawyer Counsel Firm "
            + "Office Legal Client Clients Buyer Seller Supplier Customer Contractor Subcontractor "
            + "Employer Employee Lessor Lessee Landlord Tenant Lender Borrower Creditor Debtor Guarantor "
            + "Principal Agent Licensor Licensee Owner Company Companies Director Directors Board Management "
            + "Shareholder Shareholders Member Members Partner Partners Representative Representatives "
            + "Authority Authorities Ministry Government State Republic Municipality City County Register "
            + "Registry Commercial Civil Criminal Labour Labor Act Acts Regulation Regulations Directive "
            + "Code Statute Official Gazette Services Service Goods Works Delivery Acceptance Performance "
            + "Work Project Products Product Software Licence License Fixed Total Net Gross Bank "
            + "Account Number Address Contact Email Phone Tel Fax IBAN BIC SWIFT OIB Mr Mrs Ms Dr Prof Ltd Inc Plc LLC GmbH EUR USD "
            + "VAT EU GDPR Signature Signed Name Title Place Witnesses Entire Severability Amendment "
            + "Amendments Assignment Waiver Counterparts Miscellaneous Provisions Provision Transitional "
            + "Annexes Whereof Hereby Herein Hereto Hereunder Thereof Therein Now Witnesseth Undersigned "
            + "Request Response Reply Letter Memo Memorandum Summary Background Facts Opinion Conclusion "
            + "Introduction Table Contents Draft Version Copy Original Faithfully Truly Best Thank Thanks"
            ).Split(' '), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The capitalised words the engine itself never flags: sentence openers, months, days and
        /// the ordinary words of legal text.
        /// </summary>
        public static IReadOnlyCollection<string> BuiltInCommonWords { get { return Common; } }

        // One word starting with a capital letter, at least two letters long ("O'Neil" and
        // "Horvat-Kovač" are one word each; the 's of "Client's" is not part of it).
        private static readonly Regex CapitalWord = new Regex(
            @"(?<![\p{L}\p{N}'’-])(?:\p{Lu}['’])?\p{Lu}\p{L}+(?:-\p{Lu}\p{L}+)*(?![\p{L}\p{N}])", RegexOptions.Compiled);

        private static readonly Regex Email = new Regex(
            @"(?<![\p{L}\p{N}._%+-])[\p{L}\p{N}._%+-]+@[\p{L}\p{N}-]+(?:\.[\p{L}\p{N}-]+)+", RegexOptions.Compiled);

        // National numbers start with 0, international ones with + or a bracket: "01/234-5678",
        // "+385 91 234 5678", "(01) 234 5678". The groups of "1 000 000" are not a number of their own.
        private static readonly Regex Phone = new Regex(
            @"(?<![\p{L}\p{N}]|\d[ .,])(?:\+|\(|0)[\d ()/-]{5,}\d(?![\p{L}\p{N}])", RegexOptions.Compiled);

        // Five or more digits, with or without letters and inner - or /: "123456", "HR1210010051",
        // "P-1234/2023".
        private static readonly Regex Identifier = new Regex(
            @"(?<![\p{L}\p{N}])(?=(?:[\p{L}/-]*\d){5})[\p{L}\p{N}]+(?:[/-][\p{L}\p{N}]+)*(?![\p{L}\p{N}])", RegexOptions.Compiled);

        // A date is not an identifier or a phone number.
        private static readonly Regex Date = new Regex(@"^\d{1,4}[./-]\d{1,2}[./-]\d{1,4}$", RegexOptions.Compiled);

        public static RedactionResult Redact(string text, RedactionOptions options)
        {
            text = text ?? "";
            options = options ?? new RedactionOptions();
            var result = new RedactionResult { OriginalText = text };
            var covered = new bool[text.Length];

            // Kept assignments, looked up by the value as the ledger normalises it.
            var assigned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in options.PlaceholderAssignments ?? new Dictionary<string, string>())
            {
                var key = RedactionLedger.Normalise(kv.Key);
                if (key.Length > 0 && !string.IsNullOrEmpty(kv.Value) && !assigned.ContainsKey(key)) assigned[key] = kv.Value;
            }

            // Every known value found where it stands as a whole word. Longer values go first and
            // a match never takes text an earlier one took, so a longer value wins over a shorter
            // one inside it; replaced values go before advisory ones for the same reason.
            var known = (options.Known ?? new List<KnownEntity>())
                .Where(k => k != null && RedactionLedger.Normalise(k.Value).Length > 0)
                .OrderBy(k => k.Advisory)
                .ThenByDescending(k => RedactionLedger.Normalise(k.Value).Length);
            foreach (var entity in known)
            {
                var value = RedactionLedger.Normalise(entity.Value);
                var pattern = "(?<![\\p{L}\\p{N}])" + Regex.Escape(value).Replace("\\ ", "\\s+") + "(?![\\p{L}\\p{N}])";
                foreach (Match m in Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    if (Taken(covered, m.Index, m.Length)) continue;
                    Take(covered, m.Index, m.Length);
                    result.Spans.Add(new RedactionSpan
                    {
                        Start = m.Index, Length = m.Length, Original = m.Value, EntityKey = value,
                        Kind = entity.Advisory ? RedactionSpanKind.Residue : RedactionSpanKind.Replaced,
                        Reason = entity.Advisory
                            ? entity.Kind.ToLowerInvariant() + " - flagged only, not replaced"
                            : "known " + (entity.Kind ?? "entity"),
                        AcceptedHere = entity.Advisory && options.AcceptedHere.Contains(value)
                    });
                }
            }

            // Placeholders in text order: a kept one for its value, else the next number above
            // every number in use.
            var next = RedactionLedger.HighestNumber(assigned.Values.Concat((options.Roles ?? new Dictionary<string, string>()).Keys));
            var redacted = new StringBuilder(text.Length);
            var at = 0;
            foreach (var span in result.Spans.Where(s => s.Kind == RedactionSpanKind.Replaced).OrderBy(s => s.Start))
            {
                string placeholder;
                if (!assigned.TryGetValue(span.EntityKey, out placeholder))
                    assigned[span.EntityKey] = placeholder = "[[E" + (++next) + "]]";
                span.Placeholder = placeholder;
                if (!result.PlaceholderToOriginal.ContainsKey(placeholder)) result.PlaceholderToOriginal[placeholder] = span.EntityKey;
                redacted.Append(text, at, span.Start - at).Append(FendeFenPlaceholders.Labelled(placeholder, options.Roles));
                at = span.End;
            }
            result.RedactedText = redacted.Append(text, at, text.Length - at).ToString();

            // Entity-shaped text that is still there.
            Flag(result, covered, Email, 0, "e-mail address", options);
            Flag(result, covered, Phone, 7, "phone number", options);
            Flag(result, covered, Identifier, 0, "long number or identifier", options);
            FlagCapitalised(result, covered, options);

            result.Spans = result.Spans.OrderBy(s => s.Start).ToList();
            return result;
        }

        private static void Flag(RedactionResult result, bool[] covered, Regex shape, int minDigits, string reason,
            RedactionOptions options)
        {
            foreach (Match m in shape.Matches(result.OriginalText))
            {
                if (m.Value.Count(char.IsDigit) < minDigits || Date.IsMatch(m.Value) || Taken(covered, m.Index, m.Length)) continue;
                AddResidue(result, covered, m.Index, m.Value, reason, false, options);
            }
        }

        /// <summary>
        /// Runs of capitalised words that are not built-in common vocabulary. A common word, a
        /// line break or text already taken ends a run.
        /// </summary>
        private static void FlagCapitalised(RedactionResult result, bool[] covered, RedactionOptions options)
        {
            var text = result.OriginalText;
            var run = new List<Match>();
            Action close = () =>
            {
                if (run.Count == 0) return;
                int start = run[0].Index, end = run[run.Count - 1].Index + run[run.Count - 1].Length;
                AddResidue(result, covered, start, text.Substring(start, end - start), "capitalised words, possibly a name",
                    run.All(w => options.OfficeCommonWords.Contains(w.Value)), options);
                run.Clear();
            };
            foreach (Match word in CapitalWord.Matches(text))
            {
                if (run.Count > 0)
                {
                    var last = run[run.Count - 1];
                    var gap = text.Substring(last.Index + last.Length, word.Index - last.Index - last.Length);
                    if (!Regex.IsMatch(gap, @"^[ \t]+$")) close();
                }
                if (Common.Contains(word.Value) || Taken(covered, word.Index, word.Length)) close();
                else run.Add(word);
            }
            close();
        }

        private static void AddResidue(RedactionResult result, bool[] covered, int start, string original, string reason,
            bool officeVocabulary, RedactionOptions options)
        {
            Take(covered, start, original.Length);
            result.Spans.Add(new RedactionSpan
            {
                Start = start, Length = original.Length, Original = original, Kind = RedactionSpanKind.Residue,
                Reason = reason, OfficeVocabulary = officeVocabulary,
                AcceptedHere = options.AcceptedHere.Contains(RedactionLedger.Normalise(original))
            });
        }

        private static bool Taken(bool[] covered, int start, int length)
        {
            for (int i = start; i < start + length; i++) if (covered[i]) return true;
            return false;
        }

        private static void Take(bool[] covered, int start, int length)
        {
            for (int i = start; i < start + length; i++) covered[i] = true;
        }
    }
}
