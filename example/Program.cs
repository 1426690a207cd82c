// Does the host's part: creates the plug-in, initializes it, picks it for the file's extension and
// saves a small worksheet through it. Usage: Example.exe FILE
using System;
using System.IO;
using SMath.Control;
using SMath.Manager;
using TeXFileType;

static class Program
{
    /// <summary>
    /// Variables and numbers are both terms with no operands.
    /// </summary>
    static Term V(string text)
    {
        return new Term(text, TermType.Variable, 0);
    }

    [STAThread]
    static int Main(string[] args)
    {
        TexFileType plugin = new TexFileType();
        ((IPlugin)plugin).Initialize();
        string picked = null;
        FileContext context = new FileContext(Path.GetFullPath(args[0]));
        foreach (FileType type in ((IPluginHandleFileTypes)plugin).FileTypesHandled)
        {
            Console.WriteLine("Handles " + type.Description + ": " + string.Join(", ", type.Extensions));
            // Extension keeps its leading dot, and the match is case-sensitive.
            if (Array.IndexOf(type.Extensions, context.Extension) >= 0) picked = type.Description;
        }
        // SaveFileType is called whatever the match.
        Console.WriteLine(context.Extension + ": " + (picked ?? "no file type of the plug-in; it is asked all the same"));

        // Math regions are in postfix order: each operator or function takes the given count of
        // preceding terms. The matrix gives its four elements, then the row and column counts.
        RegionBase[] regions = {
            new RegionBase("text", "A worksheet saved by the example."),
            // y:a/sqrt(x)
            new RegionEvaluable(new[] { V("y"), V("a"), V("x"), new Term(Functions.Sqrt, TermType.Function, 1),
                new Term("/", TermType.Operator, 2), new Term(":", TermType.Operator, 2) }),
            // g(x, 2)
            new RegionEvaluable(new[] { V("x"), V("2"), new Term("g", TermType.Function, 2) }),
            // a 2 by 2 matrix
            new RegionEvaluable(new[] { V("1"), V("2"), V("3"), V("4"), V("2"), V("2"),
                new Term(Functions.Mat, TermType.Function, 6) }),
            new RegionBase("picture", "A picture region")
        };

        bool saved;
        // The stream must be closed before a declined save deletes the empty file.
        using (FileStream stream = File.Create(context.FullName))
        {
            saved = ((IPluginSaveFileTypes)plugin).SaveFileType(stream, new RegionsEnumerator(regions), context);
        }
        if (!saved) File.Delete(context.FullName);
        Console.WriteLine(saved ? "Saved " + context.FullName : "Not saved: the plug-in declined " + context.Extension);
        return saved ? 0 : 1;
    }
}
