/*
 * Builds a PDF from a plain-text command file. Main reads the whole file into a buffer, split cuts
 * it into tag phrases such as <write ...> and plain-text phrases, and getCommand sorts each phrase
 * so Main can hand it to a drawing or state-setting method. Those methods share static state: the
 * document, writer and canvas, a cursor (PosX, PosY) in PDF points, and the current font, size,
 * colour and rotation. Each command therefore starts from where the previous one left the cursor
 * and with the style it left set. A <page> tag must be the first phrase to choose orientation and
 * margins; otherwise portrait A4 is opened. Lengths and positions in tags are tenths of a
 * millimetre, converted to points. Main returns 1 on success and 500, 1100, 1101 or 1102 for the
 * failures it detects.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Drawing;
using AppG = Library.G;

using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PDF_Build
{
    /// <summary>
    /// Every value is a static field, and the command methods share these fields in place of
    /// parameters.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Path of the command file, taken from the "command" argument.
        /// </summary>
        static private string instructions;
        /// <summary>
        /// Path of the PDF to create, taken from the "output" argument.
        /// </summary>
        static private string pdffile;
        static private StreamReader r = null;
        /// <summary>
        /// Read position in abuffer for split. It stays -1 until Main has loaded the file and set
        /// it to 0.
        /// </summary>
        static private int pos = -1;
        /// <summary>
        /// Whole text of the command file. buffer.Length serves as the end of abuffer, the same
        /// text as a char array indexed by split.
        /// </summary>
        static private string buffer;
        static private char[] abuffer;
        /// <summary>
        /// Searched by substring in getCommand, so any fragment of this string that starts with
        /// '&lt;' counts as a command, not only whole tags.
        /// </summary>
        static private string commands = "<font<goto<write<img<line<br<np<page";
        /// <summary>
        /// Cursor in PDF points, with the origin at the page's lower-left corner as iText uses it,
        /// so a larger PosY is higher on the page. Text, write and line commands move it.
        /// </summary>
        static private float PosX = 0;
        static private float PosY = 0;
        /// <summary>
        /// x in points that newLine returns to, set from the leftmargin of a leading &lt;page&gt;.
        /// </summary>
        static private float mLeft = 0;
        /// <summary>
        /// After setup this holds the x coordinate of the right margin (document.Right less the
        /// margin), not a margin width.
        /// </summary>
        static private float mRight = 0;
        /// <summary>
        /// Degrees from the angle of the last &lt;font&gt;. Any non-zero value sends doWrite down
        /// its rotated path.
        /// </summary>
        static private float rotation = 0;
        static private PdfContentByte canvas;
        /// <summary>
        /// Cache of loaded fonts keyed by lower-case face name. Main adds "arial" first, and
        /// setFont falls back to that entry.
        /// </summary>
        static private Dictionary<string, BaseFont> fonts;
        static private Document document;
        static private FileStream fs;
        static private PdfWriter writer;
        /// <summary>
        /// Distance newLine adds to PosY. setFont sets it to 1.5 times the font size, so the
        /// default 18 matches size 12.
        /// </summary>
        static private float LineHeight = 18; // points
        static private BaseFont bf;
        /// <summary>
        /// Size in points, kept as text and converted at each use. A non-numeric size throws in
        /// setFont when LineHeight is computed.
        /// </summary>
        static private string fontsize = "12";
        static private BaseColor bc;
        static private AppG g;
        /// <summary>
        /// Argument table handed to AppG.getParameters. Main reads the path, command and output
        /// keys from the result.
        /// </summary>
        static private string[,] parameters = {   { "path", "o", AppG.getExecutablePath(),   "satin path" },
                                            { "command", "m", "",   "satin path" },
                                            { "output", "m", "",   "satin path" },
                                        };
        static int Main(string[] args)
        {
            try
            {
                Dictionary<string, string> arguments;
                arguments = AppG.getParameters(args, parameters);
                string path = AppG.getExecutablePath();
                if (arguments.ContainsKey("path"))
                    path = arguments["path"];
                // A backslash is appended so the path ends in a separator before AppG receives it.
                if (!path.EndsWith(@"\"))
                    path += @"\";
                g = new AppG("satin-pdf-build", "pdf-build.txt", path);

                g.write_header("", arguments);

                // A missing command or output argument ends the run with code 500 before the
                // command file is opened.
                if (!arguments.ContainsKey("command"))
                {
                    g.WriteLog("command file required");
                    return 500;
                }
                instructions = arguments["command"];
                if (!arguments.ContainsKey("output"))
                {
                    g.WriteLog("output file name required");
                    return 500;
                }
                pdffile = arguments["output"];

                try
                {
                    // The whole file is read at once, and pos is set to 0 only after a successful
                    // read, which split depends on.
                    r = new StreamReader(File.Open(instructions, FileMode.Open));
                    buffer = r.ReadToEnd();
                    r.Close();
                    abuffer = buffer.ToCharArray();
                    pos = 0;
                }
                catch (Exception err)
                {
                    g.WriteLog("File open error " + err.Message);
                    return 1100;
                }
                FontFactory.RegisterDirectory(@"C:\WINDOWS\Fonts");

                List<string> commandlist;
                fonts = new Dictionary<string, BaseFont>();
                // Arial is loaded before any tag is handled, so bf is usable from the first phrase
                // and setFont always has its fallback entry. The font is embedded with Cp1252
                // encoding.
                fonts.Add("arial", BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\Fonts\arial.ttf", "Cp1252", true));
                bf = fonts["arial"];
                fontsize = "12";
                // Defaults until the first <font>: Arial, 12 pt, black.
                bc = new BaseColor(Color.Black);

                // split consumes the buffer from pos onward, so it is called exactly once.
                commandlist = split();
                // <page> takes effect only as the first phrase, because setPage is what creates
                // the document, writer and canvas. Later <page> phrases fall into an empty case
                // below.
                if (getCommand(commandlist[0]) == "<page")
                {
                    setPage(commandlist[0], pdffile);
                }
                else
                {
                    // Without a leading <page> there are no margins, and the cursor starts 18 pt
                    // above the bottom edge.
                    document = new Document(PageSize.A4);
                    try
                    {
                        fs = new FileStream(pdffile, FileMode.Create);
                    }
                    catch (Exception err)
                    {
                        g.WriteLog("Error creating output file " + err.Message);
                        return 1101;
                    }
                    writer = PdfWriter.GetInstance(document, fs);
                    // Level 0 writes the page content streams uncompressed.
                    writer.CompressionLevel = 0;
                    document.Open();
                    PosX = mLeft;
                    PosY = 18;
                    mLeft = 0;
                    // mRight is still 0 here, so this yields document.Right.
                    mRight = document.Right - Utilities.MillimetersToPoints(mRight / 10.0f);
                }
                try
                {
                    // Fetched here because the else branch above does not set canvas; setPage
                    // already set it.
                    canvas = writer.DirectContent;
                    foreach (string phrase in commandlist)
                    {
                        switch (getCommand(phrase))
                        {
                            case "string":
                                doString(phrase);
                                break;
                            case "<font":
                                setFont(phrase);
                                break;
                            case "<goto":
                                setPosition(phrase);
                                break;
                            case "<write":
                                doWrite(phrase);
                                break;
                            case "<page":
                                break;
                            case "<br":
                                newLine();
                                break;
                            case "<img":
                                doImage(phrase);
                                break;
                            case "<line":
                                drawLine(phrase);
                                break;
                            case "<np":
                                document.NewPage();
                                break;
                            case "<n":
                                document.NewPage();
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception err)
                {
                    document.Add(new Paragraph("Error in document " + err.Message));
                }
                // A run that drew nothing still produces a page carrying this notice.
                if ((writer.PageNumber == 1) && (canvas.InternalBuffer.Size == 0))
                    document.Add(new Paragraph("This document has no content"));
            }
            catch (Exception err)
            {
                // This also catches an empty command file, whose phrase list has no element 0 for
                // the <page> check.
                g.WriteLog("General Error: " + err.Message);
                return 1102;
            }
            g.WriteLog("Success");
            // The document is closed before fs so that its closing output is written to the stream
            // first.
            document.Close();
            fs.Close();
            return 1;
        }

        /// <summary>
        /// Draws a straight line from the cursor and leaves the cursor at its far end, so
        /// consecutive &lt;line&gt; tags join up.
        /// </summary>
        private static void drawLine(string phrase)
        {
            Dictionary<string, string> parameters;
            string colstr;
            parameters = getParameters(phrase);
            // Colour must be "#RRGGBB"; the default "#FFFFFF" is white. A shorter string throws in
            // Substring, and Main's loop catches it.
            if (!parameters.TryGetValue("colour", out colstr))
                colstr = "#FFFFFF";

            int red = Convert.ToInt32(colstr.Substring(1, 2), 16);
            int green = Convert.ToInt32(colstr.Substring(3, 2), 16);
            int blue = Convert.ToInt32(colstr.Substring(5, 2), 16);

            // Stroke colour and width are set between SaveState and RestoreState so they don't
            // leak into later drawing. Each early return below restores first to keep that pair
            // balanced.
            canvas.SaveState();

            BaseColor color = new BaseColor(red, green, blue);
            canvas.SetColorStroke(color);

            string widthstr;
            if (!parameters.TryGetValue("width", out widthstr))
                widthstr = "3";
            float width;
            if (!float.TryParse(widthstr, out width))
                width = 3;
            // Tenths of a millimetre: the default 3 becomes 0.3 mm, about 0.85 pt.
            width = Utilities.MillimetersToPoints(width / 10.0f);
            canvas.SetLineWidth(width);

            string lengthStr;
            // Length is required. When it is missing or unparsable the tag is logged and nothing
            // is drawn, and the cursor stays put.
            if (!parameters.TryGetValue("length", out lengthStr))
            {
                g.WriteLog("No length supplied " + phrase);
                canvas.RestoreState();
                return;
            }

            float length;
            if (!float.TryParse(lengthStr, out length))
            {
                g.WriteLog("No length supplied " + phrase);
                canvas.RestoreState();
                return;
            }
            // Example: length 100 becomes 10 mm, about 28.35 pt.
            length = Utilities.MillimetersToPoints(length / 10.0f);

            string angleStr;
            if (!parameters.TryGetValue("angle", out angleStr))
                angleStr = "0";
            int angle;
            if (!int.TryParse(angleStr, out angle))
                angle = 0;
            float x = PosX;
            float y = PosY;
            double radians = Math.PI * angle / 180;
            // Because y is subtracted, angles turn clockwise from the positive x axis: 90 runs
            // down the page and 270 up. The four right angles skip cos and sin. Example: angle 45
            // with 28.35 pt ends about 20.05 pt right and 20.05 pt lower.
            switch (angle)
            {
                case 0:
                    x = PosX + length;
                    break;
                case 90:
                    y = PosY - length;
                    break;
                case 180:
                    x = PosX - length;
                    break;
                case 270:
                    y = PosY + length;
                    break;
                default:
                    x = x + (length * (Convert.ToSingle(Math.Cos(radians))));
                    y = y - (length * (Convert.ToSingle(Math.Sin(radians))));
                    break;
            }

            canvas.MoveTo(PosX, PosY);
            canvas.LineTo(x, y);
            canvas.Stroke();
            canvas.RestoreState();

            PosX = x;
            PosY = y;

        }

        /// <summary>
        /// Places the image named by src with its lower-left corner at the cursor and does not
        /// advance the cursor. Width and height are in tenths of a millimetre, and transparency
        /// sets fill opacity.
        /// </summary>
        private static void doImage(string phrase)
        {
            Dictionary<string, string> parameters;
            string srcStr;
            parameters = getParameters(phrase);
            if (!parameters.TryGetValue("src", out srcStr))
            {
                g.WriteLog("img tag has no src parameter");
                return;
            }
            // A width or height counts as unspecified only when it is absent, unparsable or
            // literally "0". The string is then "0", which the sizing below tests.
            string widthStr = "0";
            float width = 0;
            if (!parameters.TryGetValue("width", out widthStr))
            {
                widthStr = "0";
            }
            else
            {
                if (!float.TryParse(widthStr, out width))
                {
                    width = 0;
                    widthStr = "0";
                }
            }
            string heightStr = "0";
            float height = 0;
            if (!parameters.TryGetValue("height", out heightStr))
            {
                heightStr = "0";
            }
            else
            {
                if (!float.TryParse(heightStr, out height))
                {
                    height = 0;
                    heightStr = "0";
                }
            }

            // Becomes the fill opacity of the graphics state: 1 is opaque and 0.5 is half.
            string trstr = "1";
            float tr = 1;
            if (!parameters.TryGetValue("transparency", out trstr))
                trstr = "1";
            else
            {
                if (!float.TryParse(trstr, out tr))
                {
                    tr = 1;
                    trstr = "1";
                }
            }

            iTextSharp.text.Image base_image = null;
            try
            {
                // If the image cannot be loaded, the tag is logged and skipped.
                base_image = iTextSharp.text.Image.GetInstance(srcStr);
            }
            catch (Exception err)
            {
                g.WriteLog("img error " + err.Message);
                return;
            }
            // With neither size given, the image keeps its native size. With one size given, the
            // other follows the image's aspect ratio. Example: a 200×100 image with height 100
            // (about 28.35 pt) gets width about 56.69 pt.
            if ((heightStr == "0") && (widthStr == "0"))
            {
                width = base_image.Width;
                height = base_image.Height;
            }
            else
            {
                if (widthStr == "0")
                {
                    height = Utilities.MillimetersToPoints(height / 10.0f);
                    width = (height / base_image.Height) * base_image.Width;
                }
                else
                {
                    if (heightStr == "0")
                    {
                        width = Utilities.MillimetersToPoints(width / 10.0f);
                        height = (width / base_image.Width) * base_image.Height;
                    }
                    else
                    {
                        // With both sizes given, they form a box and the image fits inside it with
                        // its aspect kept, scaled by the side that must shrink more. Example: a
                        // 56.69 pt square box and a 200×100 image give ratios 1.76 for height and
                        // 3.53 for width, so it fits to width and height becomes about 28.35 pt.
                        height = Utilities.MillimetersToPoints(height / 10.0f);
                        width = Utilities.MillimetersToPoints(width / 10.0f);
                        if ((base_image.Height / height) > (base_image.Width / width))
                        {
                            width = (height / base_image.Height) * base_image.Width; // fit to height
                        }
                        else
                            height = (width / base_image.Width) * base_image.Height; // fit to width
                    }
                }
            }
            base_image.ScaleAbsolute(width, height);

            string align;
            if (parameters.TryGetValue("align", out align))
            {
                if (align.ToLower() == "page-centre")
                {
                    // page-centre overwrites PosX, and the cursor stays there after the image.
                    PosX = (document.PageSize.Width / 2) - (width / 2);
                }
            }
            base_image.SetAbsolutePosition(PosX, PosY);

            // Opacity is set inside a saved state so later drawing is unaffected.
            canvas.SaveState();
            /* set transparency */
            PdfGState gState = new PdfGState();
            gState.FillOpacity = tr;
            canvas.SetGState(gState);
            canvas.AddImage(base_image);
            canvas.RestoreState();
        }
        private static void newLine()
        {
            // PosY grows upward, so each <br> moves the cursor up the page by LineHeight.
            PosX = mLeft;
            PosY += LineHeight;
        }
        /// <summary>
        /// Creates the document and output for a leading &lt;page&gt;. Only the exact,
        /// case-sensitive "landscape" rotates A4; anything else is portrait.
        /// </summary>
        private static void setPage(string phrase, string Filename)
        {
            Dictionary<string, string> parameters;
            string str_orientation;
            parameters = getParameters(phrase);

            if (!parameters.TryGetValue("orientation", out str_orientation))
                str_orientation = "portrait";
            if (str_orientation == "landscape")
            {
                document = new Document(PageSize.A4.Rotate());
            }
            else
                document = new Document(PageSize.A4);

            string lm_str;
            string rm_str;
            if (!parameters.TryGetValue("leftmargin", out lm_str))
                lm_str = "0";
            if (!parameters.TryGetValue("rightmargin", out rm_str))
                rm_str = "0";

            if (!float.TryParse(lm_str, out mLeft))
            {
                g.WriteLog("Could not parse left margin. Using 0");
                mLeft = 0;
            }
            // Example: leftmargin 200 becomes 20 mm, about 56.69 pt, which is also where the
            // cursor starts.
            mLeft = Utilities.MillimetersToPoints(mLeft / 10.0f);
            if (!float.TryParse(rm_str, out mRight))
            {
                g.WriteLog("Could not parse right margin. Using 0");
                mRight = 0;
            }
            // Converts the right margin into the x coordinate measured in from document.Right.
            mRight = document.Right - Utilities.MillimetersToPoints(mRight / 10.0f);
            try
            {
                fs = new FileStream(Filename, FileMode.Create);
            }
            catch (Exception err)
            {
                // This ends the process with exit code 1101.
                g.WriteLog("Error creating output file " + err.Message);
                // If the output cannot be created, the process ends here with exit code 1101
                // instead of returning to Main.
                Environment.Exit(1101);
            }
            writer = PdfWriter.GetInstance(document, fs);
            writer.CompressionLevel = 0;
            document.Open();
            canvas = writer.DirectContent;

            // The cursor starts at the left margin, 18 pt above the bottom edge.
            PosX = mLeft;
            PosY = 18;

        }
        /// <summary>
        /// Draws the text parameter in the current font inside a box width wide that starts at the
        /// cursor, then moves PosX past the box. Unrotated text goes through ColumnText and is
        /// shortened to fit. Rotated and page-centre text is drawn by ShowTextAligned without
        /// shortening.
        /// </summary>
        private static void doWrite(string phrase)
        {
            Dictionary<string, string> parameters;
            string str_width;
            string str_fill;
            string str_align;
            string str_text;
            parameters = getParameters(phrase);

            if (!parameters.TryGetValue("width", out str_width))
            {
                // -1 means the box is sized to the text.
                str_width = "-1";
            }
            if (!parameters.TryGetValue("fill", out str_fill))
            {
                str_fill = " ";
            }
            if (!parameters.TryGetValue("align", out str_align))
            {
                str_align = "left";
            }
            if (!parameters.TryGetValue("text", out str_text))
            {
                str_text = " ";
            }

            float width = 0;
            // An unparsable width is logged and nothing is drawn.
            if (!float.TryParse(str_width, out width))
            {
                g.WriteLog("Could not parse width: " + str_width);
                return;
            }
            canvas.SetColorFill(bc);
            canvas.SetFontAndSize(bf, Convert.ToSingle(fontsize));
            // Any width up to 1 (-1, 0 or 1) measures the text plus one '@' as the box. For
            // unrotated right alignment the cursor first steps left by that width. Adding the
            // width afterwards returns PosX to its start, so the text ends at the original cursor.
            if (width <= 1)
            {
                width = canvas.GetEffectiveStringWidth(str_text + "@", false);
                if ((rotation == 0) && (str_align.ToLower() == "right"))
                    PosX -= width;
            }
            else
            {
                // Example: width 300 becomes 30 mm, about 85.04 pt.
                width = Utilities.MillimetersToPoints(width / 10.0f);
            }

            // For rotated text, right alignment anchors at the box's right edge and centre at its
            // middle. page-centre anchors at mid-page and puts the cursor at the box's right end.
            // An unknown alignment is logged and nothing is drawn.
            if (rotation != 0)
            {
                canvas.BeginText();
                canvas.MoveText(PosX, PosY);
                switch (str_align.ToLower())
                {
                    case "left":
                        canvas.ShowTextAligned(Element.ALIGN_LEFT, str_text, PosX, PosY, rotation);
                        PosX += width;
                        break;
                    case "right":
                        canvas.ShowTextAligned(Element.ALIGN_RIGHT, str_text, PosX + width, PosY, rotation);
                        PosX += width;
                        break;
                    case "center":
                    case "centre":
                        canvas.ShowTextAligned(Element.ALIGN_CENTER, str_text, PosX + (width / 2), PosY, rotation);
                        PosX += width;
                        break;
                    case "page-centre":
                        canvas.ShowTextAligned(Element.ALIGN_CENTER, str_text, document.PageSize.Width / 2, PosY, rotation);
                        PosX = (document.PageSize.Width / 2) + (width / 2);
                        break;
                    default:
                        g.WriteLog("No such alignment " + str_align);
                        canvas.EndText();
                        return;
                }
                canvas.EndText();
                return;
            }
            if (str_align.ToLower() == "page-centre")
            {
                canvas.BeginText();
                canvas.ShowTextAligned(Element.ALIGN_CENTER, str_text, document.PageSize.Width / 2, PosY, rotation);
                PosX = (document.PageSize.Width / 2) + (width / 2);
                canvas.EndText();

            }
            else
            {
                canvas.SetColorFill(bc);
                canvas.SetFontAndSize(bf, Convert.ToSingle(fontsize));
                ColumnText ct = new ColumnText(canvas);
                iTextSharp.text.Font font = new iTextSharp.text.Font(bf, Convert.ToSingle(fontsize));
                font.Color = bc;
                string s = str_text;
                float actSize = canvas.GetEffectiveStringWidth(s, false);
                // Drops trailing characters until the text fits. An automatic width already fits
                // the text, so only an explicit width shortens anything.
                while (actSize > width)
                {
                    s = s.Substring(0, s.Length - 1);
                    actSize = canvas.GetEffectiveStringWidth(s, false);
                }
                Paragraph paragraph = new Paragraph(s, font);
                paragraph.Leading = 0;
                switch (str_align.ToLower())
                {
                    case "left":

                        // Columns hang below PosY, from PosY − 1.5 × size up to PosY, which at
                        // size 12 is an 18 pt band.
                        ct.SetSimpleColumn(PosX, PosY - Convert.ToSingle(fontsize) * 1.5f, PosX + width, PosY, 18, Element.ALIGN_LEFT);
                        ct.AddElement(paragraph);
                        PosX = PosX + width;
                        break;
                    case "right":
                        paragraph.Alignment = Element.ALIGN_RIGHT;
                        ct.SetSimpleColumn(PosX, PosY - Convert.ToSingle(fontsize) * 1.5f, PosX + width, PosY, 18, Element.ALIGN_RIGHT);
                        ct.AddElement(paragraph);
                        PosX = PosX + width;
                        break;
                    case "center":
                    case "centre":
                        paragraph.Alignment = Element.ALIGN_CENTER;
                        ct.SetSimpleColumn(PosX, PosY - Convert.ToSingle(fontsize) * 1.5f, PosX + width, PosY, 0, Element.ALIGN_CENTER);
                        ct.AddElement(paragraph);
                        PosX = PosX + width;
                        break;
                    default:
                        g.WriteLog("No such alignment " + str_align);
                        return;
                }
                // Go draws what fits in the column band; nothing here carries leftover text
                // onward.
                ct.Go();
            }
        }
        /// <summary>
        /// Sets the cursor absolutely from x and y in tenths of a millimetre, measured from the
        /// lower-left corner, with 0 for a missing value. Example: x=200 gives about 56.69 pt. A
        /// non-numeric value throws in Convert.ToSingle, and Main's loop catches it.
        /// </summary>
        static private void setPosition(string phrase)
        {
            Dictionary<string, string> parameters;
            string str_x;
            string str_y;
            parameters = getParameters(phrase);
            if (!parameters.TryGetValue("x", out str_x))
                str_x = "0";
            if (!parameters.TryGetValue("y", out str_y))
                str_y = "0";
            float x = Utilities.MillimetersToPoints(Convert.ToSingle(str_x) / 10.0f);
            float y = Utilities.MillimetersToPoints(Convert.ToSingle(str_y) / 10.0f);

            PosX = x;
            // Only overshoot is clamped: x past the right edge goes to the edge, and y above the
            // top goes to 50 pt below it. Negative values are kept.
            if (PosX > (document.PageSize.Right))
                PosX = document.PageSize.Right;
            PosY = y;
            if (PosY > (document.PageSize.Top))
                PosY = document.PageSize.Top - 50;
        }
        /// <summary>
        /// Each &lt;font&gt; resets face, size, colour and angle, so an omitted attribute returns
        /// to its default instead of keeping the previous value.
        /// </summary>
        static private void setFont(string phrase)
        {
            Dictionary<string, string> parameters;
            string str_face;
            parameters = getParameters(phrase);
            str_face = "";
            if (!parameters.TryGetValue("face", out str_face))
                str_face = "arial";
            str_face = str_face.ToLower();

            // On a cache miss TryGetValue leaves bf null, and the block below assigns it.
            if (!fonts.TryGetValue(str_face.ToLower(), out bf))
            {
                try
                {
                    // Each Arial face tries the Windows fonts folder, then install\fonts relative
                    // to the working directory. If neither has the file, or the face is
                    // unsupported, nothing is cached, fonts[str_face] throws and the catch picks
                    // Arial. Those faces are looked up again at every <font>.
                    switch (str_face.ToLower())
                    {
                        case "arial":
                            if (File.Exists(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\arial.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\arial.TTF", "Cp1252", true));
                            else if (File.Exists(@"install\fonts\arial.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(@"install\fonts\arial.TTF", "Cp1252", true));
                            break;
                        case "arial bold":
                            if (File.Exists(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\arialbd.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\arialbd.TTF", "Cp1252", true));
                            else if (File.Exists(@"install\fonts\arialbd.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(@"install\fonts\arialbd.TTF", "Cp1252", true));
                            break;
                        case "arial black":
                            if (File.Exists(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\ariblk.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\ariblk.TTF", "Cp1252", true));
                            else if (File.Exists(@"install\fonts\ariblk.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(@"install\fonts\ariblk.TTF", "Cp1252", true));
                            break;
                        case "arial narrow":
                            if (File.Exists(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\ARIALN.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\ARIALN.TTF", "Cp1252", true));
                            else if (File.Exists(@"install\fonts\ARIALN.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(@"install\fonts\ARIALN.TTF", "Cp1252", true));
                            break;
                        case "arial italic":
                            if (File.Exists(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\ariali.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\ariali.TTF", "Cp1252", true));
                            else if (File.Exists(@"install\fonts\ariali.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(@"install\fonts\ariali.TTF", "Cp1252", true));
                            break;
                        case "arial bold italic":
                            if (File.Exists(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\arialbi.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\arialbi.TTF", "Cp1252", true));
                            else if (File.Exists(@"install\fonts\arialbi.TTF"))
                                fonts.Add(str_face, BaseFont.CreateFont(@"install\fonts\arialbi.TTF", "Cp1252", true));
                            break;
                        case "courier new":
                            // Uses the built-in, unembedded Courier, so no font file is needed.
                            fonts.Add(str_face, BaseFont.CreateFont(BaseFont.COURIER, BaseFont.CP1252, false));
                            break;
                        // When no Garamond file exists, Arial or Arial Bold is cached under the
                        // Garamond key, so the fallback is found directly next time.
                        case "garamond":
                            if (File.Exists(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\gara.ttf"))
                                fonts.Add(str_face, BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\gara.ttf", "Cp1252", true));
                            else if (File.Exists(@"install\fonts\gar_____.ttf"))
                                fonts.Add(str_face, BaseFont.CreateFont(@"install\fonts\gar_____.ttf", "Cp1252", true));
                            else
                            {
                                g.WriteLog("Garamond does not exist");
                                fonts.Add(str_face, BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\arial.ttf", "Cp1252", true));
                            }
                            break;
                        case "garamond bold":
                            if (File.Exists(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\garabd.ttf"))
                                fonts.Add(str_face, BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\garabd.ttf", "Cp1252", true));
                            else if (File.Exists(@"install\fonts\garb____.ttf"))
                                fonts.Add(str_face, BaseFont.CreateFont(@"install\fonts\garb____.ttf", "Cp1252", true));
                            else
                            {
                                g.WriteLog("Garamond does not exist");
                                fonts.Add(str_face, BaseFont.CreateFont(Environment.GetEnvironmentVariable("SystemRoot") + @"\fonts\arialbd.ttf", "Cp1252", true));
                            }
                            break;
                        default:
                            g.WriteLog("Font not supported " + str_face);
                            break;
                    }
                    bf = fonts[str_face];
                }
                catch
                {
                    bf = fonts["arial"];
                }
            }
            if (!parameters.TryGetValue("size", out fontsize))
                fontsize = "12";
            // Example: size 10 gives a LineHeight of 15.
            LineHeight = Convert.ToSingle(fontsize) * 1.5f;
            string col_str;
            col_str = "";
            // This tag reads "color", while drawLine reads "colour". A missing value gives white,
            // and only "#" alone gives black.
            if (!parameters.TryGetValue("color", out col_str))
                col_str = "#FFFFFF";
            if (col_str == "#")
                col_str = "#000000";
            int red = 0;
            int green = 0;
            int blue = 0;
            // Components are parsed in order. If one fails, the components already parsed keep
            // their values and the rest stay 0.
            try
            {
                red = Convert.ToInt32(col_str.Substring(1, 2), 16);
                green = Convert.ToInt32(col_str.Substring(3, 2), 16);
                blue = Convert.ToInt32(col_str.Substring(5, 2), 16);
            }
            catch
            {
                g.WriteLog("Error in colour string " + col_str + " using black ");
            }
            bc = new BaseColor(red, green, blue);
            string angle_str;
            angle_str = "";
            if (!parameters.TryGetValue("angle", out angle_str))
                angle_str = "0";
            // Fractional degrees are allowed here, unlike the whole-number angle of <line>.
            if (!float.TryParse(angle_str, out rotation))
                rotation = 0;
        }
        /// <summary>
        /// Draws a text phrase at the cursor in the current font, colour and rotation, then
        /// advances PosX by its unrotated width, without wrapping or clipping. Because line breaks
        /// are stripped, text spanning several lines runs on as one line; &lt;br&gt; is what moves
        /// down a line.
        /// </summary>
        static private void doString(string phrase)
        {
            phrase = phrase.Replace("\n", ""); phrase = phrase.Replace("\r", "");
            if (phrase.Length == 0) return;
            canvas.BeginText();
            canvas.MoveText(PosX, PosY);
            canvas.SetFontAndSize(bf, Convert.ToSingle(fontsize));
            canvas.SetColorFill(bc);
            canvas.ShowTextAligned(Element.ALIGN_LEFT, phrase, PosX, PosY, rotation);
            PosX += canvas.GetEffectiveStringWidth(phrase, false);
            canvas.EndText();
        }
        /// <summary>
        /// Reads name=value pairs after the first space. Example: &lt;write width=300 text=|Total:
        /// 5| align=right&gt; gives width "300", text "Total: 5" and align "right". Names are
        /// case-sensitive, and a repeated name makes Dictionary.Add throw. A pair cut off by the
        /// end of the phrase is dropped, and the earlier pairs are returned.
        /// </summary>
        static private Dictionary<string, string> getParameters(string command)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            int i = 0;
            char[] cbuffer = command.ToCharArray();
            // A phrase with no space has no parameters.
            while (cbuffer[i] != ' ')
            {
                i++;
                if (i == cbuffer.Length)
                    return parameters;
            }
            while (i != cbuffer.Length)
            {
                while (cbuffer[i] == ' ')
                {
                    i++;
                    if (i == cbuffer.Length)
                        return parameters;
                }
                if (cbuffer[i] == '>')
                    return parameters;
                int j = i;
                while (cbuffer[i] != '=')
                {
                    i++;
                    if (i == cbuffer.Length)
                        return parameters;
                }
                string param = command.Substring(j, i - j).Trim(); // parameter name
                i++; // past equals sign 
                while (cbuffer[i] == ' ')
                {
                    i++;
                    if (i == cbuffer.Length)
                        return parameters;
                }
                string delim = "|\"";
                j = i;
                string arg = "";
                // A value opened by | or " runs to the same character and may contain spaces and
                // '>'. It is kept untrimmed and without its delimiters.
                if (delim.IndexOf(cbuffer[i]) != -1)
                {
                    char term_char = cbuffer[i];
                    j++; i++;
                    while (cbuffer[i] != term_char)
                    {
                        i++;
                        if (i == cbuffer.Length)
                            return parameters;
                    }
                    arg = command.Substring(j, i - j);
                    i++;
                }
                else
                {
                    // An unquoted value ends at a space or '>'. If it reaches the end without one,
                    // it is not added.
                    while ((cbuffer[i] != '>') && (cbuffer[i] != ' '))
                    {
                        i++;
                        if (i == cbuffer.Length)
                            return parameters;
                    }
                    arg = command.Substring(j, i - j).Trim();
                }
                parameters.Add(param, arg);
            }
            return parameters;
        }
        /// <summary>
        /// Returns the first word (up to a space or '&gt;') in lower case when it starts with '&lt;'
        /// and occurs anywhere in commands, and otherwise "string" so the phrase is drawn as text.
        /// A phrase with no space or '&gt;' at all is always "string". Because the match is by
        /// substring, "&lt;n" is accepted and handled as its own command.
        /// </summary>
        static private string getCommand(string phrase)
        {
            if (phrase.Length == 0)
                return null;
            string s = "";
            int i = 0;
            char[] ar = phrase.ToCharArray();
            while ((ar[i] != ' ') && (ar[i] != '>'))
            {
                s = s + ar[i];
                i++;
                if (i == phrase.Length)
                    return "string";
            }
            // A phrase starting with a space or '>' returns the text "null", which matches no case
            // in Main's switch.
            if (s.Length == 0)
                return "null";
            if ((s[0] != '<') || (commands.IndexOf(s.ToLower()) == -1))
                return "string";
            return s.ToLower();
        }
        /// <summary>
        /// Cuts the buffer into phrases. Example: "&lt;font size=10&gt;Hi&lt;br&gt;" gives
        /// "&lt;font size=10&gt;", "Hi" and "&lt;br&gt;". Text runs to the next '&lt;', or through
        /// a '&gt;', which it keeps. |...| sections are copied whole with their bars, so '&lt;' and
        /// '&gt;' inside them don't end a phrase; double quotes get no such treatment here.
        /// </summary>
        static private List<string> split()
        {
            List<string> splitList = new List<string>();
            // Continues from pos and leaves pos at the end, so a second call returns an empty
            // list.
            while (pos < buffer.Length)
            {
                string str = "";
                if (abuffer[pos] == '<')
                {
                    str = "<"; pos++;
                }
                while (abuffer[pos] != '<' && abuffer[pos] != '>')
                {
                    if (abuffer[pos] == '|')
                    {
                        str += abuffer[pos];
                        pos++;
                        while (abuffer[pos] != '|')
                        {
                            str += abuffer[pos];
                            pos++;
                            if (pos == buffer.Length)
                            {
                                // An unclosed | drops the phrase being built and everything after
                                // it, and returns the phrases found so far.
                                g.WriteLog("Mismatched | ");
                                return splitList;
                            }
                        }
                    }

                    if (pos == buffer.Length)
                    {
                        break;
                    }
                    str += abuffer[pos]; pos++;
                    if (pos == buffer.Length)
                    {
                        break;
                    }

                }
                // The closing '>' is kept so getParameters can find where the last unquoted value
                // ends.
                if (pos != buffer.Length)
                    if (abuffer[pos] == '>')
                    {
                        str += abuffer[pos]; pos++;
                    }
                if (str.Length > 0)
                    splitList.Add(str);
            }
            return splitList;
        }
    }
}
