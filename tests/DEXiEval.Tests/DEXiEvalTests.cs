/*
 * End-to-end tests of DEXiEval: each test calls Program.Main with an argument array, captures what
 * it prints, and checks the files it writes. The constructor copies the files of data/ from the
 * build output into a fresh temporary folder and makes that folder current, so bare names such as
 * car.dxi resolve there; Dispose restores the previous folder and deletes the copy. Parallel runs
 * are disabled because the tests change process-wide state: the current directory, Console.Out and
 * CurrentCulture. Row and Attributes read back one table row or one alternative's JSON attributes,
 * and the last test drives the argument parser directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DEXiEval.Tests;

// Runs the program as its Main does, in a folder holding a copy of data/.
public class DEXiEvalTests : IDisposable
{
    /// <summary>
    /// Five alternatives over the car model's four basic attributes; the header starts with a tab
    /// because the first column holds attribute names.
    /// </summary>
    private const string QQData = "\tA1\tA2\tA3\tA4\tA5\n" +
        "BUY.PRICE\tlow\tmedium\tlow\tmedium\thigh\nMAINT.PRICE\tlow\tmedium\tmedium\tlow\tlow\n" +
        "COMFORT\thigh\tmedium\tmedium\tsmall\thigh\nSAFETY\thigh\tmedium\thigh\thigh\thigh\n";

    /// <summary>
    /// Field initializers run before the constructor body, so this captures the directory in force
    /// before the test switches it.
    /// </summary>
    private readonly string fOldDir = Directory.GetCurrentDirectory();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string fDir = Directory.CreateTempSubdirectory("dexieval").FullName;

    public DEXiEvalTests()
    {
        // Only top-level files are copied; subfolders of data/ are not.
        foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
        {
            File.Copy(f, Path.Combine(fDir, Path.GetFileName(f)));
        }
        Directory.SetCurrentDirectory(fDir);
    }

    public void Dispose()
    {
        // Restored first so that the folder being deleted is no longer the process's current
        // directory.
        Directory.SetCurrentDirectory(fOldDir);
        Directory.Delete(fDir, true);
    }

    /// <summary>
    /// Redirects Console.Out into a StringWriter and returns everything Main printed; the finally
    /// block restores the console even when Main throws, and the exception still reaches the test.
    /// </summary>
    private static string Run(params string[] aArgs)
    {
        StringWriter output = new();
        TextWriter old = Console.Out;
        Console.SetOut(output);
        try
        {
            Program.Main(aArgs);
        }
        finally
        {
            Console.SetOut(old);
        }
        return output.ToString();
    }

    /// <summary>
    /// Returns the first line whose first field equals aRef; First throws when there is none, which
    /// fails the test.
    /// </summary>
    private static string Row(string aFile, string aRef, char aSep = '\t') =>
        File.ReadAllLines(aFile).First(r => r.Split(aSep)[0] == aRef);

    private static JsonElement Attributes(string aFile, int aAlt) =>
        JsonDocument.Parse(File.ReadAllText(aFile)).RootElement.GetProperty("alternatives")[aAlt].GetProperty("attributes");

    [Fact]
    public void HelpAndLicense()
    {
        Assert.Contains("Program arguments:", Run("-help"));
        Assert.Contains("Program arguments:", Run("-?"));
        Assert.Contains("GNU General Public License", Run("-license"));
    }

    [Fact]
    public void EvaluatesTabAndCsvDataIntoTabAndCsv()
    {
        // The file after the model is the input data; the rest are outputs in the format their
        // extension names.
        string output = Run("car.dxi", "cars.tab", "out.tab", "out.csv");
        Assert.DoesNotContain("Error", output);
        Assert.Equal("\tCarA\tCarB\tCarC", File.ReadLines("out.tab").First());
        Assert.Equal("CAR\texc\tunacc\tunacc;acc;good;exc", Row("out.tab", "CAR"));
        Assert.Equal("TECH.CHAR.\tgood\texc\tacc;good", Row("out.tab", "TECH.CHAR."));
        // The CSV output is the tab table with commas in place of tabs, so no value here contains
        // a comma.
        Assert.Equal(File.ReadAllLines("out.tab").Select(l => l.Replace('\t', ',')), File.ReadAllLines("out.csv"));
        // An extra row for an attribute the model lacks is reported as unmatched and skipped, so
        // the reloaded table equals out.tab.
        File.AppendAllText("out.csv", "COLOR,red,red,red\n");
        Assert.Contains("Warning: Unmatched attributes: COLOR", Run("car.dxi", "out.csv", "again.tab"));
        Assert.Equal(File.ReadAllLines("out.tab"), File.ReadAllLines("again.tab"));
    }

    [Fact]
    public void SaveWritesModelAlternativesAndKeepAddsOrReplaces()
    {
        Run("-save", "car.dxi", "s.tab");
        Assert.Equal(new[] { "\tCar1\tCar2", "CAR\texc\tgood" }, File.ReadLines("s.tab").Take(2));
        File.WriteAllText("k.tab", "\tCar2\tCarN\nBUY.PRICE\thigh\tlow\nMAINT.PRICE\tlow\tlow\nCOMFORT\thigh\thigh\nSAFETY\thigh\thigh\n");
        // The loaded Car2 replaces the model's Car2 in place and CarN is appended, giving Car1,
        // Car2, CarN.
        Run("-keep", "car.dxi", "k.tab", "o.tab");
        Assert.Equal(new[] { "\tCar1\tCar2\tCarN", "CAR\texc\tunacc\texc" }, File.ReadLines("o.tab").Take(2));
    }

    [Fact]
    public void EvaluationTypes()
    {
        // COMFORT is a distribution (medium 0.5, high 0.25). With -fuzzynorm the memberships are
        // divided by the largest, so 0.50 becomes 1.00 and 0.25 becomes 0.50.
        File.WriteAllText("d.tab", "\tD\nBUY.PRICE\tlow\nMAINT.PRICE\tlow\nCOMFORT\tmedium/0.5;high/0.25\nSAFETY\tmedium\n");
        Dictionary<string, string> expected = new()
        {
            ["-set"] = "acc;good", ["-prob"] = "acc/0.83;good/0.17", ["-fuzzy"] = "acc/0.50;good/0.25", ["-fuzzynorm"] = "acc/1.00;good/0.50",
        };
        foreach ((string type, string tech) in expected)
        {
            // Every pass overwrites o.tab, so each assertion sees only that evaluation type.
            Run(type, "car.dxi", "d.tab", "-m2", "o.tab");
            Assert.Equal("TECH.CHAR.\t" + tech, Row("o.tab", "TECH.CHAR."));
        }
    }

    [Fact]
    public void ExpansionOfUndefinedAndEmptyValues()
    {
        // U has "*" for BUY.PRICE and E leaves it empty; the switches decide which of the two is
        // expanded to the full scale.
        File.WriteAllText("u.tab", "\tU\tE\nBUY.PRICE\t*\t\nMAINT.PRICE\tlow\tlow\nCOMFORT\thigh\thigh\nSAFETY\thigh\thigh\n");
        Dictionary<string, string> expected = new()
        {
            ["-noexpand"] = "PRICE\t*\t", ["-expand"] = "PRICE\thigh;medium;low\thigh;medium;low",
            ["-undefined"] = "PRICE\thigh;medium;low\t", ["-empty"] = "PRICE\t*\thigh;medium;low",
        };
        foreach ((string expand, string price) in expected)
        {
            Run(expand, "car.dxi", "u.tab", "o.tab");
            Assert.Equal(price, Row("o.tab", "PRICE"));
            // The first alternative's CAR stays "*" only while its PRICE stays "*"; otherwise it
            // evaluates to unacc;exc.
            Assert.Equal(price.Split('\t')[1] == "*" ? "*" : "unacc;exc", Row("o.tab", "CAR").Split('\t')[1]);
        }
    }

    [Fact]
    public void TableFormatParametersApplyLeftToRight()
    {
        // Format switches apply to every later file until reset: a.tab gets ids, 1-based values
        // and basic attributes only; b.tab adds paths, strings, all attributes, indentation and
        // transposition; -reset makes c.tab plain; the five specific reset switches undo the
        // settings made before d.tab.
        Run("car.dxi", "cars.tab", "out.tab", "-id", "-base1", "-basic", "a.tab", "-path", "-strings", "-all", "-indent", "-transpose", "b.tab",
            "-reset", "c.tab", "-id", "-base0", "-basic", "-noindent", "-ru", "-rv", "-ra", "-ri", "-ro", "d.tab");
        Assert.Equal(new[] { "\tCarA\tCarB\tCarC", "BUY_PRICE\t3\t2\t*", "MAINT_PRICE\t3\t1\t3", "COMFORT\t2\t3\t2;3", "SAFETY\t3\t3\t2" }, File.ReadAllLines("a.tab"));
        Assert.Equal("\tCAR\t. CAR/PRICE\t. . CAR/PRICE/BUY.PRICE", string.Join("\t", File.ReadLines("b.tab").First().Split('\t').Take(4)));
        // Transposed output puts alternatives in rows, so CarC's values are read across one line.
        Assert.Equal("CarC\t0123\t012\t*\t2\t12\t12\t1", Row("b.tab", "CarC"));
        Assert.Equal(File.ReadAllLines("out.tab"), File.ReadAllLines("c.tab"));
        Assert.Equal(File.ReadAllLines("out.tab"), File.ReadAllLines("d.tab"));
        // -r alone clears every setting made before it, so e.tab matches out.tab.
        Run("car.dxi", "-path", "-strings", "-transpose", "b.tab", "-r", "e.tab");
        Assert.Equal(File.ReadAllLines("out.tab"), File.ReadAllLines("e.tab"));
    }

    [Fact]
    public void LocalCsvUsesCultureSeparators()
    {
        // Restored in the finally block because the culture is shared with any test that runs
        // later.
        CultureInfo old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Run("car.dxi", "cars.tab", "-prob", "-m2", "-local", "l.csv", "-invariant", "i.csv");
            // The de-DE CSV uses ';' between fields and ',' as the decimal mark, and quotes the
            // field that contains ';'; the invariant CSV leaves it unquoted.
            Assert.Equal("TECH.CHAR.;good;exc;\"acc/0,75;good/0,25\"", Row("l.csv", "TECH.CHAR.", ';'));
            Assert.Equal("TECH.CHAR.,good,exc,acc/0.75;good/0.25", Row("i.csv", "TECH.CHAR.", ','));
            // -local also governs reading, so l.csv read back and written with -ci reproduces
            // i.csv.
            Run("-prob", "car.dxi", "-m2", "-local", "l.csv", "-ci", "back.csv");
            Assert.Equal(File.ReadAllLines("i.csv"), File.ReadAllLines("back.csv"));
        }
        finally
        {
            CultureInfo.CurrentCulture = old;
        }
    }

    [Fact]
    public void VerboseLog()
    {
        string output = Run("-verbose", "car.dxi", "cars.tab", "out.tab");
        // Seven attributes in the model with two stored alternatives; cars.tab supplies three.
        Assert.Contains("Attributes 7 (4 basic, 3 aggregate, 0 linked), Alternatives 2", output);
        Assert.Contains("Loaded 3 alternatives", output);
        Assert.Contains("Evaluated 3 alternatives", output);
        Assert.Contains("Writing data to " + Path.Combine(Directory.GetCurrentDirectory(), "out.tab") + " using -tab format", output);
    }

    [Fact]
    public void LinkedAttributesAndIds()
    {
        // A two-value scale lo, hi. TOP's rules "0001" give hi only when both inputs are hi; X's
        // rules "01" copy Y; the second X has no inputs and is counted as linked.
        const string scale = "<SCALE><SCALEVALUE><NAME>lo</NAME></SCALEVALUE><SCALEVALUE><NAME>hi</NAME></SCALEVALUE></SCALE>";
        File.WriteAllText("link.dxi", $"<DEXi><ATTRIBUTE><NAME>TOP</NAME>{scale}<FUNCTION><LOW>0001</LOW></FUNCTION>" +
            $"<ATTRIBUTE><NAME>X</NAME>{scale}<FUNCTION><LOW>01</LOW></FUNCTION><ATTRIBUTE><NAME>Y</NAME>{scale}</ATTRIBUTE></ATTRIBUTE>" +
            $"<ATTRIBUTE><NAME>X</NAME>{scale}</ATTRIBUTE></ATTRIBUTE></DEXi>");
        File.WriteAllText("link.tab", "\tL\nY\thi\n");
        // "link" without an extension resolves to link.dxi. Y = hi makes X hi, the linked X
        // follows, and TOP becomes hi.
        Assert.Contains("Attributes 4 (1 basic, 2 aggregate, 1 linked)", Run("-verbose", "link", "link.tab", "-id", "o.tab"));
        // With -id the repeated name X gets the id X2.
        Assert.Equal(new[] { "\tL", "TOP\thi", "X\thi", "Y\thi", "X2\thi" }, File.ReadAllLines("o.tab"));
    }

    [Theory]
    [InlineData("Unknown parameter: -foo", "-foo", "car.dxi", "cars.tab")]
    [InlineData("Input file required: DEXi-file")]
    [InlineData("Input file required: data", "car.dxi")]
    [InlineData("none.dxi not found", "none", "cars.tab")]
    [InlineData("none.tab not found", "car.dxi", "none.tab")]
    [InlineData("-d11", "car.dxi", "cars.tab", "-d11", "o.tab")]
    [InlineData("Unexpected reset parameter", "car.dxi", "cars.tab", "-rq", "o.tab")]
    public void Errors(string aError, params string[] aArgs)
    {
        // Each case must print an error line containing its message, followed by the help hint.
        string output = Run(aArgs);
        Assert.Matches("Error: .*" + aError, output);
        Assert.Contains("For help, run DEXiEval -help or -?", output);
    }

    [Fact]
    public void JsonRoundTripAndConversions()
    {
        Run("car.dxi", "cars.tab", "out.tab", "out.json");
        JsonElement car = Attributes("out.json", 0)[0];
        Assert.Equal("CAR", car.GetProperty("name").GetString());
        Assert.Equal("exc", car.GetProperty("numvalue").GetString());
        // Extensionless names are expected to resolve to out.json and again.json, and rewriting
        // the read-back data must reproduce both formats exactly.
        Run("car.dxi", "out", "again", "back.tab", "back.csv");
        Assert.Equal(File.ReadAllText("out.json"), File.ReadAllText("again.json"));
        Assert.Equal(File.ReadAllLines("out.tab"), File.ReadAllLines("back.tab"));
        Assert.Equal(File.ReadAllLines("out.tab").Select(l => l.Replace('\t', ',')), File.ReadAllLines("back.csv"));
    }

    [Fact]
    public void JsonParametersApplyLeftToRight()
    {
        Run("car.dxi", "cars.tab", "-id", "-path", "-strings", "-base1", "-basic", "-compact", "a.json", "-rj", "-rv", "-recursive", "b.json");
        // -compact writes the JSON on one line.
        Assert.DoesNotContain("\n", File.ReadAllText("a.json"));
        JsonElement buy = Attributes("a.json", 0)[0];
        Assert.Equal(new[] { "name", "id", "path", "value", "numvalue" }, buy.EnumerateObject().Select(p => p.Name));
        Assert.Equal(new[] { "BUY.PRICE", "BUY_PRICE", "CAR/PRICE/BUY.PRICE", "2", "3" }, buy.EnumerateObject().Select(p => p.Value.GetString()));
        JsonElement car = Attributes("b.json", 0)[0];
        // -rj and -rv undo the JSON and value settings before b.json, so CAR keeps its path but
        // numvalue returns to the value name.
        Assert.Equal("{\"path\":\"CAR\",\"numvalue\":\"exc\"}", JsonSerializer.Serialize(new { path = car.GetProperty("path").GetString(), numvalue = car.GetProperty("numvalue").GetString() }));
        // -recursive nests inputs: CAR's first input is PRICE, whose first input is BUY.PRICE.
        Assert.Equal("CAR/PRICE/BUY.PRICE", car.GetProperty("inputs")[0].GetProperty("inputs")[0].GetProperty("path").GetString());
        Assert.Contains("\n", File.ReadAllText("b.json"));
    }

    [Fact]
    public void JsonSaveAndKeep()
    {
        Run("-save", "car.dxi", "out");
        Assert.Equal("good", Attributes("out.json", 1)[0].GetProperty("numvalue").GetString());
        // Attributes may be matched by id, path or name. BUY.PRICE's scale runs high, medium, low,
        // so value "0" means high, and Car2 evaluates to unacc as with k.tab.
        File.WriteAllText("k.json", "{\"alternatives\":[{\"name\":\"Car2\",\"attributes\":[{\"id\":\"BUY_PRICE\",\"value\":\"0\"}," +
            "{\"path\":\"CAR/PRICE/MAINT.PRICE\",\"numvalue\":\"low\"},{\"name\":\"COMFORT\",\"numvalue\":\"high\"},{\"name\":\"SAFETY\",\"numvalue\":\"high\"}]}]}");
        Run("-keep", "car.dxi", "k.json", "o.tab");
        Assert.Equal(new[] { "\tCar1\tCar2", "CAR\texc\tunacc" }, File.ReadLines("o.tab").Take(2));
    }

    [Fact]
    public void JsonErrorsAndWarnings()
    {
        File.WriteAllText("bad.json", "not Json");
        Assert.Matches("Error: .*bad.json", Run("car.dxi", "bad.json", "o.tab"));
        File.WriteAllText("w.json", "{\"alternatives\":[{\"name\":\"W\",\"attributes\":[{\"name\":\"COLOR\",\"numvalue\":\"red\"},{\"name\":\"SAFETY\",\"numvalue\":\"high\"}]}]}");
        string output = Run("car.dxi", "w.json", "o.tab");
        // The unknown attribute is reported and skipped; the rest of the alternative still loads.
        Assert.Contains("Warning: Unknown attribute COLOR in alternative W", output);
        Assert.Equal("SAFETY\thigh", Row("o.tab", "SAFETY"));
    }

    [Fact]
    public void QQ2OffsetsInTablesAndJson()
    {
        File.WriteAllText("qq.tab", QQData);
        Run("car.dxi", "qq.tab", "plain.tab");
        Assert.Contains("using the QQ2 method", Run("-qq", "-verbose", "car.dxi", "qq.tab", "q.tab", "q.json"));
        foreach (string att in new[] { "CAR", "PRICE", "TECH.CHAR." })
        {
            string[] plain = Row("plain.tab", att).Split('\t');
            string[] qq = Row("q.tab", att).Split('\t');
            for (int k = 1; k < plain.Length; k++)
            {
                // A QQ value is the plain value followed by a signed offset kept within [-0.5,
                // +0.5].
                int sign = qq[k].IndexOfAny(new[] { '+', '-' });
                Assert.Equal(plain[k], qq[k].Substring(0, sign));
                Assert.InRange(double.Parse(qq[k].Substring(sign), CultureInfo.InvariantCulture), -0.5, 0.5);
            }
        }
        // A1 and A3 both evaluate to exc, but A1's lower MAINT.PRICE must give it the larger
        // offset.
        Assert.True(Attributes("q.json", 0)[0].GetProperty("offset").GetDouble() > Attributes("q.json", 2)[0].GetProperty("offset").GetDouble());
        Run("-qq", "car.dxi", "qq.tab", "-d2", "d.tab");
        // -d2 sets two decimals; -qq without a number selects QQ2, as the verbose line above
        // confirms.
        Assert.Equal("CAR\texc+0.22\tacc-0.08\texc-0.22\tacc+0.08\tunacc+0.35", Row("d.tab", "CAR"));
    }

    [Fact]
    public void QQ1AndQ0()
    {
        File.WriteAllText("qq.tab", QQData);
        Run("-qq1", "car.dxi", "qq.tab", "-d2", "-base0", "q.tab");
        // With -base0 the class index and the offset add: 3.23 is class 3 (exc) plus 0.23, and
        // 0.87 is class 1 (acc) minus 0.13.
        Assert.Equal("CAR\t3.23\t0.87\t2.90\t1.07\t0.31", Row("q.tab", "CAR"));
        // -q0 turns the offsets off again, leaving plain qualitative values.
        Run("-qq", "-q0", "car.dxi", "qq.tab", "n.tab");
        Assert.Equal("CAR\texc\tacc\texc\tacc\tunacc", Row("n.tab", "CAR"));
    }

    [Fact]
    public void ParameterParsing()
    {
        ParameterDefinitions definitions = new();
        definitions.AddNoArgParameters(new[] { "prob", "reset" });
        definitions.AddParameter(new ParameterDefinition("r", ParameterType.StringArg, ArgumentType.Optional));
        definitions.AddParameter(new ParameterDefinition("d", ParameterType.NumArg, ArgumentType.Optional)).SetRange(-1, -1, 10);
        ProgramArguments arguments = new();
        // "--" and "/" prefixes and upper case are accepted; "-rv" is r with the argument v, while
        // "-reset" matches the no-argument reset; a bare /d takes -1, -d-2 is rejected and -x is
        // unknown.
        List<string> errors = arguments.Parse(new[] { "--PROB", "-rv", "-reset", "/d", "-d3", "file.dxi", "-d-2", "-x" }, definitions);
        Assert.Equal(2, errors.Count);
        Assert.Contains("-d-2", errors[0]);
        Assert.Contains("-x", errors[1]);
        Assert.Equal(new[] { "file.dxi" }, arguments.Files);
        Assert.Equal(new[] { "prob:", "r:v", "reset:", "d:-1", "d:3", ":file.dxi" },
            arguments.Arguments.Select(a => a.Id + ":" + (a.StringValue ?? a.IntegerValue?.ToString())));
        Assert.Equal(new[] { "prob", "reset" }, arguments.GeneralArguments.Select(a => a.Id));
        // The file has no parameter id, so it appears with a null Id; general arguments are
        // excluded from this list.
        Assert.Equal(new[] { "r", "d", "d", null }, arguments.PositionalArguments.Select(a => a.Id));
    }
}
