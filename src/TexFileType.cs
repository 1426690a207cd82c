/*
 * Exports an SMath worksheet as a LaTeX document when it is saved with the .tex extension.
 * SaveFileType first asks through OptionsDialog which preamble to write, then walks the
 * worksheet's regions in order: text regions are copied as they stand, math regions become inline
 * formulas built by GenerateEquation, and any other region is saved as a PNG in a folder named
 * after the document and placed as a figure. GenerateEquation recurses over the term array and
 * uses CorrectName for identifiers. Initialize must run before the Dependences and
 * FileTypesHandled getters return anything but null.
 */
using System;
using SMath.Manager;
using SMath.Control;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace TeXFileType
{
    public class TexFileType : IPluginSaveFileTypes, IPluginHandleFileTypes, IPlugin, IDisposable
    {
        /// <summary>
        /// Acts only for the .tex extension. The dialog runs modally first so its checkbox can be
        /// read, and all output goes through one StreamWriter whose disposal at the end also closes
        /// the stream passed in.
        /// </summary>
        bool IPluginSaveFileTypes.SaveFileType(Stream stream, RegionsEnumerator enumerator, FileContext context)
        {
            if (context.Extension == ".tex")
            {
                OptionsDialog dialog = new OptionsDialog();
                // Whichever way the dialog is closed, the export goes on, and only the checkbox
                // state is used.
                dialog.ShowDialog();

                using (StreamWriter sw = new StreamWriter(stream))
                {
                    // The two branches differ only in the preamble. This one sets fonts and
                    // languages through polyglossia; the other uses utf8x input encoding with
                    // babel and keeps commented-out lines for other languages. Both then share the
                    // rest of the header.
                    if (dialog.UseXetex == true)
                    {
                        sw.WriteLine(@"\documentclass[unicode, 12pt, a4paper, oneside, fleqn]{article}");
                        sw.WriteLine(@"\usepackage{graphicx}");
                        sw.WriteLine(@"\usepackage{polyglossia}");
                        sw.WriteLine(@"\setmainfont{DejaVu Serif}");
                        sw.WriteLine(@"\setsansfont{DejaVu Sans}");
                        sw.WriteLine(@"\setmonofont{DejaVu Sans Mono}");
                        sw.WriteLine(@"\defaultfontfeatures{Scale=MatchLowercase, Mapping=tex-text}");
                        sw.WriteLine(@"\setdefaultlanguage{english}");
                        sw.WriteLine(@"\setotherlanguage[spelling=modern]{russian}");
                    }
                    else
                    {
                        sw.WriteLine(@"\documentclass[a4paper,12pt]{article}");
                        sw.WriteLine(@"\usepackage{graphicx}");
                        sw.WriteLine(@"\usepackage[mathletters]{ucs}");
                        sw.WriteLine(@"\usepackage[utf8x]{inputenc}");
                        sw.WriteLine(@"%% Set your language specific packages here");
                        sw.WriteLine(@"%%  Minimal settings for Polish");
                        sw.WriteLine(@"%\usepackage{polski}");
                        sw.WriteLine(@"%\usepackage[polish]{babel}");
                        sw.WriteLine(@"%%  Minimal settings for Russian");
                        sw.WriteLine(@"%\usepackage[russian]{babel}");
                        sw.WriteLine(@"%\usepackage[T2A]{fontenc}");
                        sw.WriteLine(@"\usepackage[english]{babel}");
                    }
                    sw.WriteLine(@"\usepackage{amsmath}");
                    sw.WriteLine(@"%% Author, title and version of the document");
                    // These macros feed the title, the author and the page header and footer
                    // defined below, so a change here reaches all of those places.
                    sw.WriteLine(@"\def\mytitle{SMath Studio Document}");
                    sw.WriteLine(@"\def\theauthor{SMath}");
                    sw.WriteLine(@"\def\version{1.0.0}");
                    sw.WriteLine(@" ");
                    sw.WriteLine(@"\title{\mytitle}");
                    sw.WriteLine(@"\author{\theauthor}");
                    sw.WriteLine(@"\date{}");
                    sw.WriteLine(@"%% Header and footer");
                    sw.WriteLine(@"\usepackage{fancyhdr}");
                    sw.WriteLine(@"\pagestyle{fancy}");
                    sw.WriteLine(@"\lhead{}");
                    sw.WriteLine(@"\chead{\mytitle}");
                    sw.WriteLine(@"\rhead{}");
                    sw.WriteLine(@"\lfoot{\version\ \, \textemdash \,  \today}");
                    sw.WriteLine(@"\rfoot{\thepage}");
                    sw.WriteLine(@"\cfoot{\copyright \, \theauthor{}}");
                    sw.WriteLine(@"\renewcommand{\headrulewidth}{0.4pt}");
                    sw.WriteLine(@"\renewcommand{\footrulewidth}{0.4pt}");
                    sw.WriteLine(@" ");
                    sw.WriteLine(@"\begin{document}");
                    sw.WriteLine(@"\maketitle");
                    sw.WriteLine(@"\thispagestyle{empty}");


                    // The base name is the last path segment minus its last four characters, the
                    // length of ".tex", so docs/report.tex gives report.
                    string[] names = context.FullName.Split(Path.DirectorySeparatorChar);
                    string name = names[names.Length - 1].Remove(names[names.Length - 1].Length - 4, 4);
                    string path = name + Path.DirectorySeparatorChar;
                    // The reference written into the document uses a forward slash and is
                    // relative, as in report/3.png; path uses the platform separator for writing
                    // to disk.
                    string includeFolder = name + "/";
                    // Cutting the file name (its four extension characters plus name) off the full
                    // path leaves the folder with its trailing separator. The image folder
                    // therefore sits beside the document: docs/report.tex gives docs/report/.
                    string imageFolder = context.FullName.Remove(context.FullName.Length - (4 + name.Length), 4 + name.Length) + path;

                    // Regions are written in enumeration order, each followed by an empty line,
                    // which in LaTeX ends the paragraph.
                    while (enumerator.MoveNext())
                    {
                        // The region kind is chosen by the assembly file name reported for it; any
                        // region not named text or math falls to the image case.
                        switch (Worksheet.AssemblyFileName(enumerator.Current))
                        {
                            case "text":
                                sw.WriteLine(enumerator.Current.ToString());
                                break;
                            case "math":
                                // A math region's expression arrives as a term array, which
                                // GenerateEquation turns into inline math between dollar signs.
                                Term[] terms = ((RegionEvaluable)enumerator.Current).Terms;
                                sw.WriteLine("$" + GenerateEquation(terms) + "$");
                                break;

                            default:
                                // CreateDirectory does nothing if the folder already exists, so
                                // calling it for each image region is harmless, and the folder is
                                // only made when the worksheet has such a region.
                                Directory.CreateDirectory(imageFolder);
                                // File and label names come from the region's index, so region 3
                                // becomes 3.png and fig:3, unique within one export; saving again
                                // overwrites images with the same index.
                                string index = enumerator.CurrentIndex.ToString();
                                string pngName = index + ".png";
                                // The drawn bitmap is copied into a new Bitmap before saving, and
                                // both are disposed once the save ends.
                                using (Bitmap drawn = enumerator.Current.DrawToBitmap())
                                using (Image image = new Bitmap(drawn))
                                {
                                    image.Save(imageFolder + pngName, ImageFormat.Png);
                                }
                                sw.WriteLine(@"\begin{center}");
                                sw.WriteLine(@"\begin{figure}[h!]");
                                // Each image is scaled to the text width inside a figure float
                                // with a placeholder caption to edit by hand.
                                sw.WriteLine(@"\includegraphics[width=\textwidth]{" + includeFolder + pngName + "}");
                                sw.WriteLine(@"\caption{Type figure caption here}");
                                sw.WriteLine(@"\label{fig:" + index + "}");
                                sw.WriteLine(@"\end{figure}");
                                sw.WriteLine(@"\end{center}");
                                break;
                        }
                        sw.WriteLine("");
                    }
                    sw.WriteLine(@"\end{document}");

                }
                // True is returned once the document is written and the stream closed; for other
                // extensions the method returns false without writing anything.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds LaTeX from a term array by walking it from the last term backwards.
        /// Expression.Split gives the operand groups of the term at i and reports in n how many
        /// earlier terms they take. The loop then steps back past those n terms plus the current
        /// one, so each operand is rendered only by the recursive call on its own group. Terms of
        /// other types, and operators with other child counts, add nothing.
        /// </summary>
        string GenerateEquation(Term[] terms)
        {
            string txt = string.Empty;
            int n;
            for (int i = terms.Length - 1; i >= 0; i -= n, i--)
            {
                n = 0;
                Term[][] childs = Expression.Split(terms, i, out n);
                if (terms[i].Type == TermType.Operator)
                {
                    string op = terms[i].Text;
                    // A colon operator is written as an equals sign.
                    if (op == ":")
                    {
                        op = "=";
                    }
                    if (terms[i].ChildCount == 2)
                    {
                        // Division becomes \frac, with each operand in display style so nested
                        // fractions keep full size inside the inline formula.
                        if (op == "/")
                        {
                            txt += "\\frac";
                            for (int k = 0; k < childs.Length; k++)
                            {
                                txt += "{\\displaystyle " + GenerateEquation(childs[k]) + "}";
                            }
                        }
                        else if (op == "*")
                        {
                            txt += GenerateEquation(childs[0]);
                            txt += "\\cdot ";
                            txt += GenerateEquation(childs[1]);
                        }
                        else if (op == "^")
                        {
                            // The exponent is braced so multi-character powers stay raised:
                            // x^{10}, not x^10, which would raise only the 1.
                            txt += GenerateEquation(childs[0]);
                            txt += op;
                            txt += "{" + GenerateEquation(childs[1]) + "}";
                        }
                        else if (op == "@")
                        {
                            // The @ operator is shown as a product. When its second operand is the
                            // single term #, that operand is dropped and only the first is
                            // written.
                            txt += GenerateEquation(childs[0]);
                            if (childs[1].Length != 1 || childs[1][0].Text != "#")
                            {
                                txt += "\\cdot ";
                                txt += GenerateEquation(childs[1]);
                            }
                        }
                        else
                        {
                            // Any other binary operator, such as + or -, is written between its
                            // operands as its own text.
                            txt += GenerateEquation(childs[0]);
                            txt += op;
                            txt += GenerateEquation(childs[1]);
                        }
                    }
                    else if (terms[i].ChildCount == 1)
                    {
                        // A one-child operator is written as a prefix before its operand.
                        txt += op;
                        txt += GenerateEquation(childs[0]);
                    }

                }
                else if (terms[i].Type == TermType.Function)
                {

                    if (terms[i].Text == Functions.Sqrt && terms[i].ChildCount == 1)
                    {
                        txt += "\\sqrt{" + GenerateEquation(childs[0]) + "}";
                    }
                    else
                        if (terms[i].Text == Functions.Nthroot && terms[i].ChildCount == 2)
                        {
                            txt += "\\sqrt[" + GenerateEquation(childs[1]) + "]{" + GenerateEquation(childs[0]) + "}";
                        }
                        else
                            if (terms[i].Text == Functions.Int && terms[i].ChildCount == 2)
                            {
                                txt += "\\displaystyle\\int \\! " + GenerateEquation(childs[0]) + "\\, \\mathrm{d} " + GenerateEquation(childs[1]);
                            }
                            else
                                if ((terms[i].Text == Functions.Abs || terms[i].Text == Functions.Det) && terms[i].ChildCount == 1)
                                {
                                    txt += "\\left|" + GenerateEquation(childs[0]) + "\\right|";
                                }
                                else
                                    if ((terms[i].Text == Functions.Int && terms[i].ChildCount == 4))
                                    {
                                        txt += "\\displaystyle\\int_{" + GenerateEquation(childs[2]) + "}^{" + GenerateEquation(childs[3]) + "}";
                                        txt += "\\! " + GenerateEquation(childs[0]) + "\\, \\mathrm{d} " + GenerateEquation(childs[1]);
                                    }
                                    else
                                        if (terms[i].Text == Functions.Mat && terms[i].ChildCount > 2)
                                        {
                                            // The last two children hold the dimensions as
                                            // single-term numbers; the rest are the elements in
                                            // order. The column format is built from ncol and rows
                                            // break every ncol elements, e.g. six elements with
                                            // ncol 3 give two lines of three.
                                            int nrow = Convert.ToInt32(childs[childs.Length - 2][0].Text);
                                            int ncol = Convert.ToInt32(childs[childs.Length - 1][0].Text);
                                            string res = string.Empty;
                                            string format = string.Empty;
                                            for (int kc = 0; kc < ncol; kc++)
                                            {
                                                format += "c";
                                            }
                                            for (int k = 0; k < childs.Length - 2; k++)
                                            {
                                                res += GenerateEquation(childs[k]);
                                                // The last element, at index childs.Length - 3, gets
                                                // no separator, so the array ends without a trailing
                                                // & or row break.
                                                if (k != childs.Length - 3)
                                                {
                                                    if ((k + 1) % ncol == 0)
                                                    {
                                                        res += " \\\\" + System.Environment.NewLine;
                                                    }
                                                    else
                                                    {
                                                        res += " & ";
                                                    }
                                                }
                                            }
                                            txt += "\\left(" + @"\begin{array}" + @"{" + format + "}" + System.Environment.NewLine + res + System.Environment.NewLine + @"\end{array}" + @"\right)";
                                        }
                                        else
                                        {
                                            // Functions without a special form are written as
                                            // their name followed by parenthesised arguments. exp
                                            // is mapped to the \exp command so it prints upright,
                                            // and arguments are joined with the host's argument
                                            // separator.
                                            string fname = terms[i].Text;
                                            if (fname == "exp") fname = "\\exp";
                                            txt += CorrectName(fname) + "\\left(";
                                            for (int k = 0; k < childs.Length; k++)
                                            {
                                                if (k > 0) txt += GlobalParams.ArgumentsSeparator;
                                                txt += GenerateEquation(childs[k]);
                                            }
                                            txt += "\\right)";
                                        }
                }
                else if (terms[i].Type == TermType.Bracket)
                {
                    // A bracket term wraps its single operand group in auto-sized parentheses.
                    txt += "\\left(" + GenerateEquation(childs[0]) + "\\right)";
                }
                else if (terms[i].Type == TermType.Variable)
                {
                    // A quoted variable is a string literal; Length above one keeps a single quote
                    // character out of this branch. Only its quotes are stripped: a decimal symbol
                    // in text mode stays as it is.
                    if (terms[i].Text.Length > 1 && terms[i].Text.StartsWith("\"") && terms[i].Text.EndsWith("\""))
                    {
                        txt += "\\text{" + terms[i].Text.Trim("\"".ToCharArray()) + "}";
                    }
                    else
                    {
                        txt += CorrectName(terms[i].Text);
                    }
                }
            }
            return txt;
        }

        /// <summary>
        /// Cleans an identifier by dropping leading apostrophes and surrounding double quotes. When
        /// the name starts with neither a digit nor the decimal symbol, its first decimal symbol
        /// becomes a subscript. With '.' as the decimal symbol, x.max becomes x_{max}, while 3.14
        /// keeps its form because it starts with a digit.
        /// </summary>
        string CorrectName(string name)
        {
            name = name.TrimStart("'".ToCharArray());
            name = name.Trim("\"".ToCharArray());

            if (name.Length > 0 && name[0] != '"' && name[0] != GlobalParams.DecimalSymbol && !Char.IsDigit(name[0]))
            {
                int p = name.IndexOf(GlobalParams.DecimalSymbol);
                if (p != -1)
                {
                    name = name.Substring(0, p) + "_{" + name.Substring(p + 1) + "}";
                }
            }

            return name;
        }


        #region IPlugin members
        /// <summary>
        /// Filled by Initialize and null until then.
        /// </summary>
        SMath.Manager.AssemblyInfo[] dependences;

        SMath.Manager.AssemblyInfo[] SMath.Manager.IPlugin.Dependences
        {
            get { return dependences; }
        }

        /// <summary>
        /// Creates both arrays the host reads through Dependences and FileTypesHandled, so it has
        /// to run before either getter is used.
        /// </summary>
        void SMath.Manager.IPlugin.Initialize()
        {
            dependences = new SMath.Manager.AssemblyInfo[] {
                new SMath.Manager.AssemblyInfo("SMath Studio", new Version(0, 90), new Guid("{A37CBA83-B69C-4C71-9992-55FF666763BD}"))
            };
            // Declares the one file type this plugin handles, the .tex extension that SaveFileType
            // checks.
            fileTypesHandled = new FileType[] {
                new FileType("TeX files", new string[] {".tex"}, FileBehavior.ReadLocalizationFirst)
            };
        }
        #endregion

        #region IDisposable members
        /// <summary>
        /// The plugin holds no unmanaged resources, so there is nothing to release.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
        #endregion
        /// <summary>
        /// Set in Initialize alongside dependences.
        /// </summary>
        FileType[] fileTypesHandled;
        FileType[] SMath.Control.IPluginHandleFileTypes.FileTypesHandled
        {
            get { return fileTypesHandled; }
        }

    }
}
