/*
 * Runs the built PDF_Build.exe under mono as a separate process, one fresh temp folder per test,
 * then checks its exit status, the raw page content streams of out.pdf read through iTextSharp,
 * and the pdf-build.txt log. Run writes the command text and starts the process; Page and the
 * tests then read the files it left in that folder. Positions are given in tenths of a millimetre,
 * so expected values are points: 100 becomes 100/254*72 = 28.35.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using Xunit;

namespace PDF_Build.Tests
{
    /// <summary>
    /// Each test runs PDF_Build.exe under mono in a folder of its own, as a user does, with
    /// MONO_IOMAP=all and SystemRoot taken from the environment of the test command.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder name;
        /// it is created only when Run is called.
        /// </summary>
        private string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            // Recursive delete removes in.txt, out.pdf, the log and any test images.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes commands to in.txt, when given, and runs the program in the test's folder.
        /// </summary>
        private int Run(string commands, string arguments = "command=in.txt output=out.pdf path=.")
        {
            Directory.CreateDirectory(dir);
            // A null commands leaves in.txt unwritten, so a test can point the program at a file
            // that does not exist.
            if (commands != null)
                File.WriteAllText(Path.Combine(dir, "in.txt"), commands);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDF_Build.exe");
            // The exe path is quoted so a space in the build folder stays one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            // With path=. and a relative output name, out.pdf and pdf-build.txt land in the test's
            // folder.
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // Unix keeps only the low 8 bits of the status, which is why callers compare
                // against code % 256.
                return process.ExitCode;
            }
        }

        private string Page(int page)
        {
            // The content stream is raw PDF operators, so tests match text such as "x y Tm" then
            // "(text)Tj".
            return Encoding.ASCII.GetString(new PdfReader(Path.Combine(dir, "out.pdf")).GetPageContent(page));
        }

        [Fact]
        public void TextRunsAndBreaksStackUpwardOnA4()
        {
            Assert.Equal(1, Run("<font size=20 color=#>First<br>Second"));
            PdfReader reader = new PdfReader(Path.Combine(dir, "out.pdf"));
            Assert.Equal(595, reader.GetPageSizeWithRotation(1).Width, 0);
            Assert.Equal(842, reader.GetPageSizeWithRotation(1).Height, 0);
            Assert.Contains("1 0 0 1 0 18 Tm\n(First)Tj", Page(1));
            // Second sits 30 points above First, so successive lines climb from the bottom of the
            // page.
            Assert.Contains("1 0 0 1 0 48 Tm\n(Second)Tj", Page(1));
            Assert.Contains("Success", File.ReadAllText(Path.Combine(dir, "pdf-build.txt")));
        }

        [Fact]
        public void LandscapePageStartsLinesAtTheLeftMargin()
        {
            Assert.Equal(1, Run("<page orientation=landscape leftmargin=150 rightmargin=x>Start<br>Next"));
            PdfReader reader = new PdfReader(Path.Combine(dir, "out.pdf"));
            Assert.Equal(842, reader.GetPageSizeWithRotation(1).Width, 0);
            Assert.Equal(595, reader.GetPageSizeWithRotation(1).Height, 0);
            // leftmargin=150 is 15 mm, which is 42.52 points, where the line after the break
            // starts.
            Assert.Contains("1 0 0 1 42.52 36 Tm\n(Next)Tj", Page(1));
            Assert.Contains("Could not parse right margin", File.ReadAllText(Path.Combine(dir, "pdf-build.txt")));
            // A page tag with no text still yields a page holding placeholder text.
            Assert.Equal(1, Run("<page>"));
            Assert.Contains("(This document has no content)Tj", Page(1));
        }

        [Fact]
        public void FontSetsFaceSizeAndColourAndFallsBackForAnUnknownFace()
        {
            Assert.Equal(1, Run("<font face=\"arial bold\" size=16 color=#FF0000>Bold<font face=\"courier new\" size=10 color=#>Mono<font face=comic size=14 color=#0000FF>After"));
            string pdf = File.ReadAllText(Path.Combine(dir, "out.pdf"), Encoding.ASCII);
            Assert.Contains("LiberationSans-Bold", pdf);
            Assert.Contains("/BaseFont/Courier", pdf);
            // #FF0000 becomes the fill colour "1 0 0 rg"; an empty colour # gives black.
            Assert.Matches(@"16 Tf\n1 0 0 rg\n1 0 0 1 0 18 Tm\n\(Bold\)Tj", Page(1));
            Assert.Matches(@"14 Tf\n0 0 1 rg\n.*\n\(After\)Tj", Page(1));
            Assert.Contains("Font not supported comic", File.ReadAllText(Path.Combine(dir, "pdf-build.txt")));
        }

        [Fact]
        public void GotoConvertsTenthsOfAMillimetreAndClampsToTheEdge()
        {
            Assert.Equal(1, Run("<goto x=1000 y=500>A<goto x=9000 y=100>B"));
            Assert.Contains("1 0 0 1 283.46 141.73 Tm\n(A)Tj", Page(1));
            // x=9000 is 2551 points, past the 595-point page width, so it is held at the edge.
            Assert.Contains("1 0 0 1 595 28.35 Tm\n(B)Tj", Page(1));
        }

        [Fact]
        public void WriteAlignsFieldsOnOneBaselineCutsAndCentresOnThePage()
        {
            Assert.Equal(1, Run("<goto x=100 y=1500><font size=20 color=#><write text=L align=left width=300><write text=C align=centre width=300><write text=R align=right width=300><write text=Truncated width=100><write text=Mid align=page-centre><font size=20 color=# angle=90><write text=Up>"));
            string page = Page(1);
            // Each width=300 field is 85.04 points, and fields follow one another: C is centred in
            // 113.39 to 198.43 and R ends at 283.46.
            Assert.Contains("1 0 0 1 28.35 425.2 Tm\n/F1 20 Tf\n0 0 0 rg\n(L)Tj", page);
            Assert.Contains("1 0 0 1 148.69 425.2 Tm\n/F1 20 Tf\n0 0 0 rg\n(C)Tj", page);
            Assert.Contains("1 0 0 1 269.02 425.2 Tm\n/F1 20 Tf\n0 0 0 rg\n(R)Tj", page);
            // width=100 gives 28.35 points, room for only the first two letters of Truncated.
            Assert.Contains("(Tr)Tj", page);
            // (595.28 - width of "Mid" at size 20) / 2
            Assert.Contains("1 0 0 1 281.39 425.2 Tm\n(Mid)Tj", page);
            // Rotated text moves inside its text object.
            Assert.Matches(@"BT\n[\d.]+ 425.2 Td\n.* 425.2 Tm\n\(Up\)Tj", page);
        }

        [Fact]
        public void ImageIsScaledToItsWidthAndBadImagesAreLogged()
        {
            Directory.CreateDirectory(dir);
            using (Bitmap bitmap = new Bitmap(20, 10))
                bitmap.Save(Path.Combine(dir, "red.png"), System.Drawing.Imaging.ImageFormat.Png);
            Assert.Equal(1, Run("<goto x=100 y=1000><img src=" + Path.Combine(dir, "red.png") + " width=500 transparency=abc><img src=missing.png><img width=10>Next"));
            // The 20 by 10 pixel image is scaled to 141.73 points wide, keeping its 2:1 ratio for
            // a height of 70.87.
            Assert.Contains("q 141.73 0 0 70.87 28.35 283.46 cm /img", Page(1));
            Assert.Contains("(Next)Tj", Page(1));
            // An unreadable transparency leaves the fill opacity at 1.
            Assert.Contains("/ca 1", File.ReadAllText(Path.Combine(dir, "out.pdf"), Encoding.ASCII));
            Assert.Contains("img error", File.ReadAllText(Path.Combine(dir, "pdf-build.txt")));
            Assert.Contains("img tag has no src parameter", File.ReadAllText(Path.Combine(dir, "pdf-build.txt")));
        }

        [Fact]
        public void LineIsStrokedFromThePositionAndOneWithoutLengthIsLogged()
        {
            Assert.Equal(1, Run("<goto x=100 y=1000><line length=500 angle=90 width=10 colour=#00FF00><line angle=45>After"));
            // At angle 90 the 141.73-point line runs straight down from the goto point, and
            // width=10 becomes a 2.83-point stroke.
            Assert.Contains("0 1 0 RG\n2.83 w\n28.35 283.46 m\n28.35 141.73 l\nS", Page(1));
            // Text after the line starts at the line's end point.
            Assert.Contains("1 0 0 1 28.35 141.73 Tm\n(After)Tj", Page(1));
            Assert.Contains("No length supplied", File.ReadAllText(Path.Combine(dir, "pdf-build.txt")));
        }

        [Fact]
        public void NewPageHoldsTheTextAfterIt()
        {
            Assert.Equal(1, Run("One<np>Two"));
            Assert.Equal(2, new PdfReader(Path.Combine(dir, "out.pdf")).NumberOfPages);
            Assert.DoesNotContain("(Two)Tj", Page(1));
            Assert.Contains("(Two)Tj", Page(2));
        }

        [Fact]
        public void ArgumentsAndFailuresGiveTheirExitStatuses()
        {
            // 500 means no output name, 1100 an unreadable command file, 1101 an output that
            // cannot be written, 1102 an empty command file.
            Assert.Equal(500 % 256, Run("Text", "command=in.txt path=."));
            Assert.Contains("output file name required", File.ReadAllText(Path.Combine(dir, "pdf-build.txt")));
            Assert.Equal(1100 % 256, Run(null, "command=missing.txt output=out.pdf path=."));
            Assert.Equal(1101 % 256, Run("Text", "command=in.txt output=no/out.pdf path=."));
            Assert.Equal(1101 % 256, Run("<page>Text", "command=in.txt output=no/out.pdf path=."));
            Assert.Equal(1102 % 256, Run(""));
        }

        [Fact]
        public void ParsingKeepsQuotedValuesAndTextThatStartsLikeATag()
        {
            Assert.Equal(1, Run("Page two<br>A note<write text=\"two words\"><write text=|a > b|>"));
            string page = Page(1);
            Assert.Contains("(Page two)Tj", page);
            Assert.Contains("(A note)Tj", page);
            Assert.Contains("(two words)Tj", page);
            // Pipe delimiters keep a > inside the value instead of ending the tag.
            Assert.Contains("(a > b)Tj", page);
        }
    }
}
