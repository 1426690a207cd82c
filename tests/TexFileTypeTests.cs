using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SMath.Control;
using SMath.Manager;
using TeXFileType;
using Xunit;

// Mono's Windows Forms fails when dialogs open in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TexFileTypeTests
{
    /// <summary>
    /// Tests read this list only as a count taken before and after, or through its last entry. This
    /// works because the tests run one after another.
    /// </summary>
    static readonly List<string> dialogsSeen = new List<string>();

    /// <summary>Answers the next modal Options dialog: sets "Use XeTeX" and presses OK.</summary>
    static Timer AnswerDialog(bool useXetex)
    {
        // This is the Windows Forms timer, which ticks on the UI message loop. It therefore fires
        // while ShowDialog is pumping messages, so it must be started before the dialog opens.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            Form form = Application.OpenForms.OfType<OptionsDialog>().FirstOrDefault(f => f.Visible);
            // If no Options dialog is visible yet, the handler waits for the next 50 ms tick.
            if (form == null) return;
            // Stopping the timer first means it answers only one dialog; each save starts its own
            // timer.
            timer.Stop();
            // Find searches nested controls. If a name is missing, indexing [0] throws and the
            // test fails.
            CheckBox box = (CheckBox)form.Controls.Find("cbUseXetex", true)[0];
            Button ok = (Button)form.Controls.Find("btnOk", true)[0];
            // An entry reads, for example, "Options, modal, Use XeTeX, Enter presses OK", as
            // checked by the dialog test.
            dialogsSeen.Add(form.Text + (form.Modal ? ", modal, " : ", ") + box.Text
                + (form.AcceptButton == ok ? ", Enter presses " : ", ") + ok.Text);
            box.Checked = useXetex;
            ok.PerformClick();
        };
        timer.Start();
        return timer;
    }

    /// <summary>
    /// Each call builds a new plug-in and initializes it before use, so no options carry over
    /// between saves.
    /// </summary>
    static IPluginSaveFileTypes Plugin()
    {
        TexFileType plugin = new TexFileType();
        ((IPlugin)plugin).Initialize();
        return plugin;
    }

    /// <summary>Saves the regions as calc.tex in a new folder and returns that file's path.</summary>
    static string Save(bool useXetex, params RegionBase[] regions)
    {
        // A random folder keeps each test's calc.tex, and any calc image folder, apart from every
        // other test's files.
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        FileContext context = new FileContext(Path.Combine(dir, "calc.tex"));
        // The test never disposes this stream itself; the assertion after the save requires the
        // plug-in to close it.
        FileStream stream = File.Create(context.FullName);
        // Disposing the timer stops it, even if no dialog ever appeared.
        using (AnswerDialog(useXetex))
        {
            Assert.True(Plugin().SaveFileType(stream, new RegionsEnumerator(regions), context));
        }
        // CanWrite is false only once the stream is closed.
        Assert.False(stream.CanWrite);
        return context.FullName;
    }

    /// <summary>Saves one math region for each postfix array and returns what stands between their $...$.</summary>
    static string[] Equations(params Term[][] equations)
    {
        string text = File.ReadAllText(Save(false, equations.Select(terms => new RegionEvaluable(terms)).ToArray()));
        const string start = "\\thispagestyle{empty}\n";
        // The regions start after the \thispagestyle line and are separated by blank lines. Take
        // drops the trailing \end{document}, and Trim strips the $ delimiters, so "$-a$" gives
        // "-a".
        string body = text.Substring(text.IndexOf(start) + start.Length);
        return body.Split(new[] { "\n\n" }, StringSplitOptions.None).Take(equations.Length)
            .Select(eq => eq.Trim('$')).ToArray();
    }

    static Term[] E(params object[] items)
    {
        // Strings become variables with no children, and Terms pass through unchanged. For
        // example, E("y", "a", Op(":")) gives y, a and then a two-child ":".
        return items.Select(item => item as Term ?? new Term((string)item, TermType.Variable, 0)).ToArray();
    }

    /// <summary>
    /// An operator takes two operands unless told otherwise; Op("-", 1) is a unary minus.
    /// </summary>
    static Term Op(string text, int children = 2)
    {
        return new Term(text, TermType.Operator, children);
    }

    static Term Fn(string text, int children)
    {
        return new Term(text, TermType.Function, children);
    }

    [Fact]
    public void InitializeDeclaresTheHostDependencyAndTheTexFileType()
    {
        TexFileType plugin = new TexFileType();
        ((IPlugin)plugin).Initialize();

        // The test requires exactly one dependency, whose Guid and Version 0.90 must match
        // exactly.
        AssemblyInfo dependence = Assert.Single(((IPlugin)plugin).Dependences);
        Assert.Equal(new Guid("A37CBA83-B69C-4C71-9992-55FF666763BD"), dependence.Guid);
        Assert.Equal(new Version(0, 90), dependence.Version);
        FileType type = Assert.Single(((IPluginHandleFileTypes)plugin).FileTypesHandled);
        Assert.Equal("TeX files", type.Description);
        Assert.Equal(new[] { ".tex" }, type.Extensions);
        Assert.Equal(FileBehavior.ReadLocalizationFirst, type.Behavior);
    }

    [Fact]
    public void SaveWithDefaultOptionsWritesThePdfLatexDocument()
    {
        // useXetex false selects the pdfLaTeX preamble, with ucs and inputenc and without
        // polyglossia. Each region is followed by a blank line.
        string text = File.ReadAllText(Save(false, new RegionBase("text", "One"), new RegionBase("text", "Two")));

        Assert.StartsWith("\\documentclass[a4paper,12pt]{article}\n\\usepackage{graphicx}\n\\usepackage[mathletters]{ucs}\n\\usepackage[utf8x]{inputenc}\n", text);
        Assert.Contains("\\usepackage[english]{babel}\n\\usepackage{amsmath}\n", text);
        Assert.DoesNotContain("polyglossia", text);
        Assert.Contains("\\title{\\mytitle}\n", text);
        Assert.Contains("\\usepackage{fancyhdr}\n", text);
        Assert.EndsWith("\\begin{document}\n\\maketitle\n\\thispagestyle{empty}\nOne\n\nTwo\n\n\\end{document}\n", text);
    }

    [Fact]
    public void SaveWithXetexWritesThePolyglossiaPreamble()
    {
        // useXetex true swaps in polyglossia and the fleqn class options, and leaves out inputenc.
        string text = File.ReadAllText(Save(true, new RegionBase("text", "One")));

        Assert.StartsWith("\\documentclass[unicode, 12pt, a4paper, oneside, fleqn]{article}\n\\usepackage{graphicx}\n\\usepackage{polyglossia}\n", text);
        Assert.Contains("\\setdefaultlanguage{english}\n\\setotherlanguage[spelling=modern]{russian}\n\\usepackage{amsmath}\n", text);
        Assert.DoesNotContain("inputenc", text);
        Assert.Contains("\\usepackage{fancyhdr}\n", text);
        Assert.EndsWith("\\thispagestyle{empty}\nOne\n\n\\end{document}\n", text);
    }

    [Fact]
    public void TextRegionIsWrittenAsItIs()
    {
        // Text regions are copied without escaping, so % and \emph stay as written.
        string text = File.ReadAllText(Save(false, new RegionBase("text", "Cost: 5% of \\emph{x}")));

        Assert.Contains("\nCost: 5% of \\emph{x}\n\n", text);
    }

    [Fact]
    public void MathRegionIsWrittenAsInlineLatex()
    {
        // Tracing the postfix input: sqrt wraps x, "/" turns a and \sqrt{x} into a \frac with
        // \displaystyle parts, and ":" joins y to it with "=".
        Assert.Equal(new[] { "y=\\frac{\\displaystyle a}{\\displaystyle \\sqrt{x}}" },
            Equations(E("y", "a", "x", Fn("sqrt", 1), Op("/"), Op(":"))));
    }

    [Fact]
    public void OtherRegionIsSavedAsPngAndReferencedInAFigure()
    {
        // Any kind other than "text" or "math" is saved as an image. Here the plot, the second
        // region, becomes calc/1.png with the label fig:1, in a folder named after calc.tex.
        string path = Save(false, new RegionBase("text", "Plot:"), new RegionBase("plot", "y = x^2"));
        string text = File.ReadAllText(path);

        // RawFormat checks the image's actual encoding, not just its extension; the using block
        // releases the file that FromFile keeps open.
        using (Image image = Image.FromFile(Path.Combine(Path.GetDirectoryName(path), "calc", "1.png")))
        {
            Assert.Equal(ImageFormat.Png, image.RawFormat);
        }
        Assert.Contains("\nPlot:\n\n\\begin{center}\n\\begin{figure}[h!]\n\\includegraphics[width=\\textwidth]{calc/1.png}\n"
            + "\\caption{Type figure caption here}\n\\label{fig:1}\n\\end{figure}\n\\end{center}\n\n\\end{document}", text);
    }

    [Fact]
    public void OtherExtensionIsDeclinedWithoutDialogOrOutput()
    {
        int dialogs = dialogsSeen.Count;
        MemoryStream stream = new MemoryStream();
        // The timer still runs, so a dialog shown by mistake would be answered and counted rather
        // than left hanging.
        using (AnswerDialog(false))
        {
            Assert.False(Plugin().SaveFileType(stream, new RegionsEnumerator(new[] { new RegionBase("text", "One") }),
                new FileContext(Path.Combine(Path.GetTempPath(), "calc.txt"))));
        }
        Assert.Equal(dialogs, dialogsSeen.Count);
        // A declined extension leaves the given stream untouched.
        Assert.Equal(0, stream.Length);
    }

    [Fact]
    public void OptionsDialogIsModalAndTellsWhetherXetexIsChecked()
    {
        using (OptionsDialog dialog = new OptionsDialog())
        using (AnswerDialog(true))
        {
            Assert.Equal(DialogResult.OK, dialog.ShowDialog());
            Assert.True(dialog.UseXetex);
        }
        Assert.Equal("Options, modal, Use XeTeX, Enter presses OK", dialogsSeen.Last());
    }

    [Fact]
    public void OperatorsAreConverted()
    {
        // Among the cases, "@" with "#" yields only its left operand, while "@" with b yields a
        // product. A subtraction in an exponent stays inside ^{}.
        Assert.Equal(new[] {
            "y=a",
            "\\frac{\\displaystyle a}{\\displaystyle b}",
            "a\\cdot b",
            "a^{b-c}",
            "a",
            "a\\cdot b",
            "-a"
        }, Equations(
            E("y", "a", Op(":")),
            E("a", "b", Op("/")),
            E("a", "b", Op("*")),
            E("a", "b", "c", Op("-"), Op("^")),
            E("a", "#", Op("@")),
            E("a", "b", Op("@")),
            E("a", Op("-", 1))));
    }

    [Fact]
    public void FunctionsAreConverted()
    {
        // nthroot takes the radicand before the index. int takes the integrand and variable, plus
        // limits when it has four children. mat ends with the row and column counts, here 2 and 3
        // after six elements. An unknown name such as f prints its arguments in brackets,
        // separated by commas.
        Assert.Equal(new[] {
            "\\sqrt{x}",
            "\\sqrt[3]{8}",
            "\\displaystyle\\int \\! f\\, \\mathrm{d} x",
            "\\displaystyle\\int_{0}^{1}\\! f\\, \\mathrm{d} x",
            "\\left|x\\right|",
            "\\left|m\\right|",
            "\\left(\\begin{array}{ccc}\n1 & 2 & 3 \\\\\n4 & 5 & 6\n\\end{array}\\right)",
            "\\exp\\left(x\\right)",
            "f\\left(x,y\\right)"
        }, Equations(
            E("x", Fn("sqrt", 1)),
            E("8", "3", Fn("nthroot", 2)),
            E("f", "x", Fn("int", 2)),
            E("f", "x", "0", "1", Fn("int", 4)),
            E("x", Fn("abs", 1)),
            E("m", Fn("det", 1)),
            E("1", "2", "3", "4", "5", "6", "2", "3", Fn("mat", 8)),
            E("x", Fn("exp", 1)),
            E("x", "y", Fn("f", 2))));
    }

    [Fact]
    public void BracketsAndNamesAreConverted()
    {
        // A one-child bracket becomes \left(...\right), and a dot in a name turns into a
        // subscript. A quoted string becomes \text with any dot kept, and the number 3.5 keeps its
        // '.'.
        Assert.Equal(new[] {
            "\\left(a+b\\right)",
            "v_{max}",
            "\\text{hi}",
            "\\text{v.max}",
            "3.5"
        }, Equations(
            E("a", "b", Op("+"), new Term("(", TermType.Bracket, 1)),
            E("v.max"),
            E("\"hi\""),
            E("\"v.max\""),
            E("3.5")));
    }
}
