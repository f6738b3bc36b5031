/*
 * Checks the redactor: known entities in RedactionOptions become numbered placeholders, while
 * advisory kinds and values found by detection are only reported as residue spans. Each test
 * builds options, calls FendeFenRedactor.Redact once or more, and asserts on the redacted text,
 * the span list and the placeholder map. Later tests take placeholder assignments from a
 * RedactionLedger, or share one options object between a document and further files through
 * FendeFenWorkingSet.
 */
using System.Collections.Generic;
using System.Linq;
using FendeFen;
using Xunit;

namespace Tests.Redaction
{
    public class RedactorTests
    {
        /// <summary>
        /// Only Known is filled; with no arguments the list is empty, so nothing is replaced and
        /// only detection runs. Roles and PlaceholderAssignments keep their defaults, which the
        /// role test writes into directly.
        /// </summary>
        private static RedactionOptions Options(params KnownEntity[] known)
        {
            return new RedactionOptions { Known = known.ToList() };
        }

        [Fact]
        public void KnownNameIsReplacedInAllItsFormsAndRestored()
        {
            // Covers the forms a match must survive: a double space, upper case and a line break
            // between the words. "Ana" before "Horvatić" still matches as a word of its own, while
            // the "ana" inside "Banana" does not.
            var text = "Ana Horvat signs. ANA  HORVAT pays;\nana\nhorvat agrees. Ana Horvatić and Banana stay.";
            // Both the full name and its first word are known. The three full-name forms become E1
            // and only the standalone first word becomes E2, so the longer match wins where both
            // fit.
            var r = FendeFenRedactor.Redact(text, Options(new KnownEntity("Ana Horvat", "person"), new KnownEntity("Ana", "person")));

            Assert.Equal("[[E1]] signs. [[E1]] pays;\n[[E1]] agrees. [[E2]] Horvatić and Banana stay.", r.RedactedText);
            // Original keeps each occurrence as written in the input, not the known form.
            Assert.Equal(new[] { "Ana Horvat", "ANA  HORVAT", "ana\nhorvat", "Ana" },
                r.Spans.Where(s => s.Kind == RedactionSpanKind.Replaced).Select(s => s.Original));
            // Start and Length index the input text, not the redacted text.
            Assert.All(r.Spans.Where(s => s.Kind == RedactionSpanKind.Replaced), s => Assert.Equal(s.Original, text.Substring(s.Start, s.Length)));
            Assert.Equal(r.Spans.OrderBy(s => s.Start), r.Spans);

            List<string> near;
            // A placeholder carrying a role suffix is restored through its bare form, and an
            // unknown placeholder such as E9 is left as it is. The restored value is the known
            // form, not a variant found in the text.
            Assert.Equal("Ana Horvat will pay [[E9]].", r.Reconstruct("[[E1-Client]] will pay [[E9]].", out near));
            Assert.Empty(near);
            // HiddenValues accepts null for the file results; none of the hidden values leaks into
            // the result.
            Assert.Empty(FendeFenExport.VersionLeaks(FendeFenExport.HiddenValues(r, null), r));
        }

        [Fact]
        public void KeptAssignmentIsReusedAndNewOneIsNumberedAboveIt()
        {
            var ledger = new RedactionLedger();
            // The double space is kept in the ledger; the map later holds the single-spaced form.
            ledger.Add("Marko  Kovač", "person", "manual", "tester");
            ledger.Add("Ivo Ivić", "person", "manual", "tester");
            var options = new RedactionOptions
            {
                Known = ledger.ToKnownEntities().Concat(new[] { new KnownEntity("Petra Perić", "person") }).ToList(),
                PlaceholderAssignments = ledger.PlaceholderAssignments()
            };

            var r = FendeFenRedactor.Redact("Petra Perić met marko kovač and Ivo Ivić.", options);

            // The ledger's E1 and E2 are reused even though the text is in lower case. The new
            // entity gets E3 although it comes first in the text, so new numbers start above the
            // kept ones.
            Assert.Equal("[[E3]] met [[E1]] and [[E2]].", r.RedactedText);
            Assert.Equal("Marko Kovač", r.PlaceholderToOriginal["[[E1]]"]);
        }

        [Fact]
        public void RoleIsShownInRedactedTextOnly()
        {
            var options = Options(new KnownEntity("Ana Horvat", "person"));
            // A fixed assignment, so the role can be keyed by a known placeholder.
            options.PlaceholderAssignments["Ana Horvat"] = "[[E1]]";
            options.Roles["[[E1]]"] = "Client [x]";

            var r = FendeFenRedactor.Redact("Ana Horvat signs.", options);

            // The role appears as a suffix after a hyphen, with its square brackets dropped.
            Assert.Equal("[[E1-Client x]] signs.", r.RedactedText);
            // Spans and the placeholder map keep the bare placeholder; only the redacted text
            // carries the role.
            Assert.Equal("[[E1]]", r.Spans.Single().Placeholder);
            Assert.Equal("[[E1]]", r.PlaceholderToOriginal.Keys.Single());
        }

        [Fact]
        public void AdvisoryValueIsFlaggedAndNotReplaced()
        {
            // An entity of kind "Locality" is not replaced; it yields one Residue span and no
            // placeholder.
            var r = FendeFenRedactor.Redact("Office in Zagreb.", Options(new KnownEntity("Zagreb", "Locality")));

            Assert.Equal("Office in Zagreb.", r.RedactedText);
            var span = r.Spans.Single();
            Assert.Equal(RedactionSpanKind.Residue, span.Kind);
            Assert.Equal("Zagreb", span.Original);
            Assert.Empty(r.PlaceholderToOriginal);
            Assert.Equal(1, r.ResidueCount);
        }

        [Fact]
        public void ResidueIsFoundAndGreyedByOfficeWordsAndAcceptance()
        {
            var text = "The Agreement between Ivan Marić and Blue Ocean, write ivan@example.com, call +385 91 234 5678, "
                     + "tax number 12345678901, on 12/03/2024 pay EUR 1 000 000 to Zagreb.";
            var options = Options();
            var r = FendeFenRedactor.Redact(text, options);

            // Six spans in text order, each found by detection since no entity is known. The date
            // and the amount yield no span.
            Assert.Equal(new[] { "Ivan Marić", "Blue Ocean", "ivan@example.com", "+385 91 234 5678", "12345678901", "Zagreb" },
                r.Spans.Select(s => s.Original));
            Assert.All(r.Spans, s => Assert.False(string.IsNullOrEmpty(s.Reason)));
            Assert.Equal(6, r.ResidueCount);
            Assert.Equal(text, r.RedactedText);

            // Office words match regardless of case: "blue" and "OCEAN" cover the two-word
            // organisation.
            options.OfficeCommonWords.UnionWith(new[] { "blue", "OCEAN", "Zagreb" });
            options.AcceptedHere.Add("ivan marić");
            r = FendeFenRedactor.Redact(text, options);

            Assert.Equal(new[] { "Blue Ocean", "Zagreb" }, r.Spans.Where(s => s.OfficeVocabulary).Select(s => s.Original));
            Assert.Equal("Ivan Marić", r.Spans.Single(s => s.AcceptedHere).Original);
            // Of six residue spans, the two office-word spans and the accepted one no longer
            // count, leaving three.
            Assert.Equal(3, r.ResidueCount);
        }

        [Fact]
        public void WorkingSetCarriesOnePlaceholderAcrossDocumentAndFiles()
        {
            // One options object serves the document and the files, so the assignments carry over.
            var options = Options(new KnownEntity("Ana Horvat", "person"), new KnownEntity("Marko Kovač", "person"));
            var document = FendeFenRedactor.Redact("Ana Horvat signs.", options);

            var files = FendeFenWorkingSet.RedactFiles(document,
                new[] { "Invoice to ANA HORVAT from Marko Kovač.", "Marko Kovač and Ana Horvat met." }, options);

            // E1 comes from the document result and matches in upper case. The second entity,
            // absent from the document, gets E2 in the files and keeps it in both.
            Assert.Equal("Invoice to [[E1]] from [[E2]].", files[0].RedactedText);
            Assert.Equal("[[E2]] and [[E1]] met.", files[1].RedactedText);
            // HiddenValues gathers the values hidden in the document and in every file.
            Assert.Equal(new[] { "Ana Horvat", "Marko Kovač" },
                FendeFenExport.HiddenValues(document, files).OrderBy(v => v));
        }
    }
}
