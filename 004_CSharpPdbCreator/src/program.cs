using System;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using System.Text;

namespace CSharp_PdbCreator
{
    class Program
    {
        static void Main(string[] args)
        {
            // Needs at least the input text path and the output PDF path.
            if (args.Length < 2)
            {
                System.Console.WriteLine("Error Creating PDF. Press any key to continue.");
                System.Console.ReadKey();
                return;
            }

            System.Console.WriteLine("Creating PDF. Please Wait...");
            bool debugMode = false;
            // Any third argument starting with 'D' turns on debug mode; an empty third argument
            // makes ElementAt throw before the try block.
            if  (args.Length > 2 && args[2] != null)
                if(args[2].ElementAt(0) == 'D')
                    debugMode = true;

            // PDFsharp finds no Windows fonts on Linux; its fallback resolver serves where 'Courier New' is missing.
            PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
            // A false result means an exception was caught and its message already printed.
            if (!CreateTextDocument(args[0], args[1], debugMode))
            {
                System.Console.WriteLine("Error Creating PDF " + args[1] + "  Press any key to continue.");
                System.Console.ReadKey();
            }
        }


        /// <summary>
        /// Returns true only after the PDF was saved; any failure while reading, drawing or saving
        /// is caught, printed and reported as false.
        /// </summary>
        static bool CreateTextDocument(string inputFile, string outputFile, bool debugMode)
        {
            try
            {
                // Create a new PDF document.
                PdfDocument pdf = new PdfDocument();

                // Set meta data.
                pdf.Info.Title = "My First PDF";

                // Create an empty page.
                PdfPage page = pdf.AddPage();

                // Get an XGraphics object for drawing.
                XGraphics gfx = XGraphics.FromPdfPage(page);

                // Create a series of fonts
                XFont courier12 = new XFont("Courier New", 12);

                // Define the amount of characters in a string for the header length should be: 80
                string headerPrefix = "                                                                          Page#";

                // Define the size and metrics of the page
                int y = 5; // The amount to add to Y each time add text to the page. This value is the size of the line, in point.
                int x = 10; // The amount to add to X to add space on the left hand side.
                int fontSize = 12; // The size of the font, also the amount of each line per point.
                // With 12-point lines the limit is 780 points, so a page holds about 64 body lines
                // after the top offset of 5 (fewer after the header on later pages).
                int stopLimit = fontSize * 65; // the Y point where the program should start a new page.
                int pageNumber = 1; // The current page number

                // Open the inputdoc file
                string[] lines = System.IO.File.ReadAllText(inputFile).Split('\n');

                if (debugMode)
                {
                    System.Console.WriteLine("DEBUG Mode on.");
                }


                string sLine = "";

                // Loop through all lines in the text file
                for (int i = 0; i < lines.Length; i++)
                {
                    // Splitting on '\n' only, so lines from CRLF files keep a trailing '\r'.
                    StringBuilder sb = new StringBuilder(lines[i]);
                    // Check if character is empty box then replace with euro character € so the program runs properly
                    for (int j = 0; j < sb.Length; j++)
                    {
                        // 65533 is U+FFFD, the replacement character produced when ReadAllText
                        // meets bytes it cannot decode; each one is printed as '€' instead.
                        if (sb[j] == 65533)
                        {
                            sb[j] = '€';
                        }
                    }

                    // Set the line to print and print the line
                    sLine = sb.ToString();
                    // The first page gets no header; only pages started by the loop are numbered.
                    gfx.DrawString(sLine, courier12, XBrushes.Black,
                        new XRect(x, y, page.Width.Point, page.Height.Point),
                        XStringFormats.TopLeft);

                    y = y + fontSize; // Set the next Y position on how far the page limit is and add one line

                    // Check if we've reached the end of page
                    if (y > stopLimit)
                    {
                        if (debugMode)
                        {
                            System.Console.WriteLine("DEBUG Mode on. NEW PAGE.");
                        }

                        // Start a new page
                        page = pdf.AddPage();
                        // Drawing must target the new page; the old XGraphics still points at the
                        // previous page.
                        gfx = XGraphics.FromPdfPage(page); // Refresh the new page
                        pageNumber = pageNumber + 1; // Raise the page number
                        y = 5; // Reset the Y axis to top

                        // Add header to our new page
                        gfx.DrawString(headerPrefix + pageNumber, courier12, XBrushes.Black,
                        new XRect(x, y, page.Width.Point, page.Height.Point),
                        XStringFormats.TopLeft);

                        // The header takes one line, so the first body line on pages after the
                        // first starts at 17 rather than 5.
                        y = y + fontSize; // Sets how many points we need for our header. If your header is built different, you need to adjust this to your header's size
                    }
                }

                // Save our PDF document at the correct location. If your path isn't set correctly, it will fail.
                if (debugMode)
                {
                    System.Console.WriteLine("outputFile = " + outputFile);
                }

                pdf.Save(outputFile);

                if (debugMode)
                {
                    System.Console.WriteLine("DEBUG Mode on. Press any key to continue.");
                    System.Console.ReadKey();
                }

                return true;
            }
            catch (Exception x)
            { System.Console.WriteLine(x.Message); }

            return false;
        }
    }
}
