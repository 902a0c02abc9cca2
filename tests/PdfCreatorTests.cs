/*
 * Runs the CSharpPdbCreator program on text files in a fresh temp directory and checks its console
 * output and, through PdfSharp, the PDF it writes.
 */
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Tests
{
    public class PdfCreatorTests
    {
        [Fact]
        public void TextFileOf150LinesBecomesPdfOfThreePages()
        {
            string sDir = Temp.Dir();
            StringBuilder sb = new StringBuilder();
            // Getting 3 pages from 150 lines means a page takes between 50 and 74 lines, since 150
            // lines at 75 a page would fit in 2.
            for (int i = 1; i <= 150; i++)
                sb.Append("Line ").Append(i).Append('\n');
            File.WriteAllText(Path.Combine(sDir, "in.txt"), sb.ToString());
            string sPdf = Path.Combine(sDir, "out.pdf");

            // The trailing D argument turns on the debug output the next assertion looks for.
            string sOut = Programs.Run("CSharpPdbCreator.exe", Path.Combine(sDir, "in.txt"), sPdf, "D");

            Assert.Contains("DEBUG Mode on. NEW PAGE.", sOut);
            PdfDocument aPdf = PdfReader.Open(sPdf, PdfDocumentOpenMode.Import);
            Assert.Equal(3, aPdf.PageCount);
        }

        [Fact]
        public void MissingInputPrintsErrorAndWritesNoPdf()
        {
            string sDir = Temp.Dir();
            string sPdf = Path.Combine(sDir, "out.pdf");

            string sOut = Programs.Run("CSharpPdbCreator.exe", Path.Combine(sDir, "missing.txt"), sPdf);

            Assert.Contains("Error Creating PDF " + sPdf, sOut);
            // A failed run must leave no PDF behind.
            Assert.False(File.Exists(sPdf));
        }

        [Fact]
        public void FewerThanTwoArgumentsPrintsError()
        {
            Assert.Contains("Error Creating PDF.", Programs.Run("CSharpPdbCreator.exe", "only.txt"));
        }
    }

    static class Temp
    {
        public static string Dir()
        {
            // A random name under the temp folder gives each test its own directory; nothing here
            // deletes it.
            string s = Path.Combine(Path.GetTempPath(), "galvira-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(s);
            return s;
        }
    }
}
