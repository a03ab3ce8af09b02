/*
 * Tests for WordHelper's three entry points: writing graph values at bookmarks, signing at
 * bookmarks, and listing bookmark names. Each test has TestData build a .docx with the given
 * bookmarks and runs the helper on that file. It then reads the document back and compares
 * paragraph text, run formatting or the raw package XML.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Briteza.Base.Global;
using Briteza.Base.Object;
using NPOI.XWPF.UserModel;
using Xunit;

namespace Briteza.Integration.Office.Tests
{
    public class WordHelperTests
    {
        [Fact]
        public void Write_PutsMatchedGraphValuesAtBookmarks()
        {
            string path = TestData.Docx("bm_name", "bm_count", "bm_none");
            BritezaGraphNode root = TestData.Graph().roots[0];
            // Bookmark names are matched without regard to case, since BM_COUNT is expected to
            // fill bm_count. The class Nope matches no node, so bm_none keeps only its label.
            BritezaObject[] cfg =
            {
                TestData.Obj("", "MatchClass", "Part", "MatchProp", "name", "WriteLocation", "bm_name"),
                TestData.Obj("", "MatchClass", "uses", "MatchProp", "count", "WriteLocation", "BM_COUNT"),
                TestData.Obj("", "MatchClass", "Nope", "MatchProp", "name", "WriteLocation", "bm_none"),
            };

            new WordHelper().Write(new Dictionary<string, IList<BritezaGraphNode>> { { path, new[] { root.children[0], root } } }, cfg);

            // Each bookmark sits in its own paragraph after its name and a full-width colon, so
            // the written value follows that label.
            Assert.Equal(new[] { "bm_name：a", "bm_count：2", "bm_none：" }, TestData.ReadDocx(path).Paragraphs.Select(p => p.Text));
        }

        [Fact]
        public void Signature_WritesNamesTimesPicturesAndFonts()
        {
            string path = TestData.Docx("sign1", "time1", "sign2", "sign3");
            // The family comes before the comma and the colour after the bar; the expectations
            // below show how each signer applies them.
            const string font = "DejaVu Serif, 12pt|#FF0000";
            List<BritezaObject> signers = new List<BritezaObject>
            {
                TestData.Obj("", "NameLocation", "Sign1", "TimeLocation", "time1", "SignContent", "张三", "TimeContent", "2026-12-11", "Font", font),
                TestData.Obj("", "NameLocation", "sign2", "*SignPicturePathFile", TestData.Picture()),
                TestData.Obj("", "NameLocation", "sign3", "SignContent", "李四", "Font", font, "UseTemplateFont", "1"),
            };

            new WordHelper().Signature(new Dictionary<string, IList<BritezaObject>> { { path, signers } });

            XWPFDocument doc = TestData.ReadDocx(path);
            // A written name or time gets four trailing spaces, while the picture signer adds no
            // text.
            Assert.Equal(new[] { "sign1：张三    ", "time1：2026-12-11    ", "sign2：", "sign3：李四    " }, doc.Paragraphs.Select(p => p.Text));
            Assert.Equal(new[] { "DejaVu Serif", "FF0000" }, new[] { TestData.Run(doc, "sign1").FontFamily, TestData.Run(doc, "sign1").GetColor() });
            // The time run takes the font colour but not its family.
            Assert.Equal(new[] { null, "FF0000" }, new[] { TestData.Run(doc, "time1").FontFamily, TestData.Run(doc, "time1").GetColor() });
            // With UseTemplateFont set to 1, the run keeps neither the family nor the colour of
            // its Font value.
            Assert.Equal(new string[] { null, null }, new[] { TestData.Run(doc, "sign3").FontFamily, TestData.Run(doc, "sign3").GetColor() });
            Assert.Single(TestData.Run(doc, "sign2").GetEmbeddedPictures());
        }

        [Fact]
        public void Signature_ByDccSigner_StampsTheWatermarkDate()
        {
            string path = TestData.Docx("sign1");

            new WordHelper().Signature(new Dictionary<string, IList<BritezaObject>>
            {
                { path, new[] { TestData.Obj("", "NameLocation", "sign1", "SignContent", "DCC", "TimeContent", "2026-12-11") } }
            });

            Assert.Equal("sign1：DCC    ", TestData.ReadDocx(path).Paragraphs.Single().Text);
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                // With DCC as the sign content, the time is checked in the first header part's raw
                // XML, where it appears as a string attribute, and not in the body.
                ZipArchiveEntry header = zip.Entries.First(e => e.FullName.StartsWith("word/header"));
                Assert.Contains("string=\"2026-12-11\"", new StreamReader(header.Open()).ReadToEnd());
            }
        }

        [Fact]
        public void GetSignLocations_ListsBookmarks_AndAMissingFileIsAnError()
        {
            IList<string> names;

            WordHelper.GetSignLocations(TestData.Docx("sign1", "time1"), out names);

            Assert.Equal(new[] { "sign1", "time1" }, names);
            // The path has no file behind it, so the helper must throw its own exception type.
            Assert.Throws<ITMException>(() => WordHelper.GetSignLocations(TestData.NewPath(".docx"), out names));
        }
    }
}
