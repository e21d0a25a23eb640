/*
 * Runs a command-line batch evaluation of a DEXi model. It declares the accepted switches, parses
 * the program arguments and turns the general switches into program-wide settings. It then checks
 * that the required files were named, prepares the model's settings and alternatives, loads
 * alternative data from a JSON or tabular file, evaluates it and writes results to output files.
 * All state sits in static fields that the methods share: the parsed arguments, the model, the
 * general settings, the current format settings and an error list. Each step appends to that error
 * list rather than stopping, and Errors prints and clears it. Each step reads what an earlier one
 * stored: ParseArguments needs DefineParameters, and the mode properties need
 * ProcessGeneralSettings.
 */
namespace DEXiEval {
    
    
    internal partial class DEXiEval {
        
        /// <summary>
        /// Switch definitions built by DefineParameters and handed to the parser in ParseArguments;
        /// parsing before this is set passes null definitions.
        /// </summary>
        private static ParameterDefinitions fParameters;
        
        /// <summary>
        /// Parse result: GeneralArguments feeds ProcessGeneralSettings, and Files holds the
        /// positional names, with Files[1] read as the data file by LoadAlternatives and the count
        /// checked by CheckParameters.
        /// </summary>
        private static ProgramArguments fArguments;
        
        /// <summary>
        /// Model that every load, evaluation and save works on; its Settings are the baseline that
        /// ResetSettings copies back into the current settings.
        /// </summary>
        private static DexiLibrary.DexiModel fModel;
        
        /// <summary>
        /// Program-wide choices collected by ProcessGeneralSettings; the Help, Verbose, Keep and
        /// Save properties dereference it, so they throw if read before ProcessGeneralSettings has
        /// run.
        /// </summary>
        private static GeneralSettings fGeneral;
        
        /// <summary>
        /// Format settings in force for the next file read or written; LoadTabular and SaveToFile
        /// hand it to tables and ResetSettings rewrites it from the model's settings.
        /// </summary>
        private static DexiLibrary.DexiSettings fCurrentSettings;
        
        /// <summary>
        /// Collected error messages; ErrorStatus is true while it holds any, and Errors prints and
        /// empties it.
        /// </summary>
        private static System.Collections.Generic.List<string> fErrors = new System.Collections.Generic.List<string>();
        
        private static FileFormat fFileFormat;
        
        /// <summary>
        /// Counts written output files; SaveToFile adds one per file in both the JSON and the table
        /// branch.
        /// </summary>
        private static int fOutputCount = 0;
        
        /// <summary>
        /// Lookup from general or evaluation switch spelling to the case number used in
        /// ProcessGeneralSettings, filled on first use by BuildGeneralParameterMap.
        /// </summary>
        private static volatile System.Collections.Generic.Dictionary<string, int> fGeneralParameterMap;
        
        /// <summary>
        /// Lookup from format switch spelling to a case number, filled by BuildFormatParameterMap;
        /// aliases such as "tab" and nothing else share one number only where listed there.
        /// </summary>
        private static volatile System.Collections.Generic.Dictionary<string, int> fFormatParameterMap;
        
        protected const string SoftwareName = "DEXiEval";
        
        protected const string SoftwareVersion = "1.3";
        
        protected static string RunVersion = "";
        
        /// <summary>
        /// Two-line notice printed at the top of verbose output by ProcessGeneralSettings.
        /// </summary>
        protected static readonly string LicenseSummary = (("DEXiEval is free software that comes with ABSOLUTELY NO WARRANTY;" + RemObjects.Elements.RTL.Environment.LineBreak) 
                        + ("see DEXiEval" + " -license for details."));
        
        /// <summary>
        /// Errors are only queued here; nothing is printed until Errors is called.
        /// </summary>
        protected static void AddError(string aMsg) {
            fErrors.Add(aMsg);
        }
        
        /// <summary>
        /// Merges one JSON element flag into AlternativeElements through Utils.AddFlag, starting
        /// from 0 when no elements are set yet, so several identifier switches in JSON accumulate
        /// instead of replacing each other; SettingsToJson later overwrites the whole value.
        /// </summary>
        protected static void AddJsonElement(DexiLibrary.DexiJsonAttributeElement aElement) {
            fCurrentSettings.JsonSettings.AlternativeElements = DexiUtils.Utils.AddFlag(fCurrentSettings.JsonSettings.AlternativeElements.GetValueOrDefault(), ((int)(aElement)));
        }
        
        /// <summary>
        /// Both flags are stored together, so the last expand switch wins entirely; because
        /// InitSettings only copies values that HasValue, a run with no expand switch leaves the
        /// model's own expand settings untouched.
        /// </summary>
        protected static void SetExpand(bool aUndef, bool aEmpty) {
            fGeneral.UndefExpand = aUndef;
            fGeneral.EmptyExpand = aEmpty;
        }
        
        /// <summary>
        /// Returns the lowercase name that matches the command-line switch for the format; any
        /// other value gives null, which prints as an empty name after the dash in verbose
        /// messages.
        /// </summary>
        public static string FileFormatString(FileFormat aFormat) {
            string name;
            switch (aFormat) {
                case FileFormat.Csv:
                {
                    name = "csv";
                    break;
                }
                case FileFormat.Tab:
                {
                    name = "tab";
                    break;
                }
                case FileFormat.Json:
                {
                    name = "json";
                    break;
                }
                default:
                {
                    name = null;
                    break;
                }
            }
            return name;
        }
        
        /// <summary>
        /// Format indices are not in argument order: {1} is the alternative count and {2} to {4}
        /// are the attribute breakdown, so 10 attributes (6 basic, 4 aggregate, 0 linked) and 3
        /// alternatives read "Attributes 10 (6 basic, 4 aggregate, 0 linked), Alternatives 3".
        /// </summary>
        public static string ModelInfo() {
            DexiLibrary.DexiModelStatistics stat = fModel.Statistics();
            string line = RemObjects.Elements.RTL.String.Format("Attributes {0} ({2} basic, {3} aggregate, {4} linked), Alternatives {1}", stat.Attributes, stat.Alternatives, stat.BasicAttributes, stat.AggregateAttributes, stat.LinkedAttributes);
            return line;
        }
        
        /// <summary>
        /// Describes settings as the switch names that would select them, one dash-prefixed word
        /// per setting. The evaluation type and the qualitative-quantitative part are optional
        /// prefixes and the rest are always present. PrepareDexiModel and LoadAlternatives pass no
        /// general settings, so only SaveToFile shows the qq method.
        /// </summary>
        public static string SettingsInfo(DexiLibrary.DexiSettings aSettings, GeneralSettings aGeneralSettings = null) {
            string type;
            switch (aSettings.EvalType) {
                case DexiLibrary.EvaluationType.Set:
                {
                    type = "set";
                    break;
                }
                case DexiLibrary.EvaluationType.Prob:
                {
                    type = "prob";
                    break;
                }
                case DexiLibrary.EvaluationType.Fuzzy:
                {
                    type = "fuzzy";
                    break;
                }
                case DexiLibrary.EvaluationType.FuzzyNorm:
                {
                    type = "fuzzynorm";
                    break;
                }
                default:
                {
                    type = "";
                    break;
                }
            }
            // The dash and trailing space are added only for a known type, so an unrecognised type
            // leaves no stray "- " at the front of the line.
            if (!(RemObjects.Elements.RTL.String.IsNullOrEmpty(type))) {
                type = ("-" + (type + " "));
            }
            string qq;
            // Without general settings the qq part is empty and is dropped by the check below.
            if ((aGeneralSettings) == (null)) {
                qq = "";
            }
            else { 
                switch (aGeneralSettings.OffEvalType) {
                    case OffEvaluationType.QQ2:
                    {
                        qq = "qq2";
                        break;
                    }
                    case OffEvaluationType.QQ1:
                    {
                        qq = "qq1";
                        break;
                    }
                    default:
                    {
                        qq = "";
                        break;
                    }
                }
            }
            if (!(RemObjects.Elements.RTL.String.IsNullOrEmpty(qq))) {
                qq = ("-" + (qq + " "));
            }
            // The two expand flags map onto four names: both true gives "expand", only undefined
            // gives "undefined", only empty gives "empty", neither gives "noexpand".
            string expand;
            if (aSettings.ExpandUndef) {
                if (aSettings.ExpandEmpty) {
                    expand = "expand";
                }
                else { 
                    expand = "undefined";
                }
            }
            else if (aSettings.ExpandEmpty) {
                expand = "empty";
            }
            else { 
                expand = "noexpand";
            }
            string valueType;
            // DEXi string values take precedence, so ValueType is not shown when
            // UseDexiStringValues is set, even though JSON can combine both.
            if (aSettings.UseDexiStringValues) {
                valueType = "strings";
            }
            else { 
                switch (aSettings.ValueType) {
                    case DexiLibrary.ValueStringType.Base0:
                    {
                        valueType = "base0";
                        break;
                    }
                    case DexiLibrary.ValueStringType.Base1:
                    {
                        valueType = "base1";
                        break;
                    }
                    case DexiLibrary.ValueStringType.Text:
                    {
                        valueType = "text";
                        break;
                    }
                    default:
                    {
                        valueType = "unknown";
                        break;
                    }
                }
            }
            string altData;
            if (aSettings.AltDataAll) {
                altData = "all";
            }
            else { 
                altData = "basic";
            }
            string orient;
            if (aSettings.AltTranspose) {
                orient = "transpose";
            }
            else { 
                orient = "normal";
            }
            string indent;
            if (aSettings.AltLevels) {
                indent = "indent";
            }
            else { 
                indent = "noindent";
            }
            string csvFmt;
            if (aSettings.CsvInvariant) {
                csvFmt = "invariant";
            }
            else { 
                csvFmt = "local";
            }
            string refType;
            switch (aSettings.AttId) {
                case DexiLibrary.AttributeIdentification.Name:
                {
                    refType = "name";
                    break;
                }
                case DexiLibrary.AttributeIdentification.Id:
                {
                    refType = "id";
                    break;
                }
                case DexiLibrary.AttributeIdentification.Path:
                {
                    refType = "path";
                    break;
                }
                default:
                {
                    refType = "unknown";
                    break;
                }
            }
            string jsonStruct;
            // Missing settings or JSON settings count as flat; the null-conditional chain avoids a
            // NullReferenceException before the enum comparison is reached.
            if ((aSettings?.JsonSettings?.StructureFormat) == null || (aSettings.JsonSettings.StructureFormat == DexiLibrary.DexiJsonStructureFormat.Flat)) {
                jsonStruct = "flat";
            }
            else { 
                jsonStruct = "recursive";
            }
            string jsonFmt;
            // Only an explicit true reports "ji"; false or a missing value reports "compact".
            if (aSettings?.JsonSettings?.JsonIndent == true) {
                jsonFmt = "ji";
            }
            else { 
                jsonFmt = "compact";
            }
            // The decimal counts are shown as "d" and "m" plus the number, mirroring the -dn and
            // -mn switches.
            string fltDec = "d" + DexiUtils.Utils.IntToStr(aSettings.FltDecimals);
            string memDec = "m" + DexiUtils.Utils.IntToStr(aSettings.MemDecimals);
            // For set evaluation with no qq, both expand flags, base1, all attributes, normal
            // orientation, indent, local CSV, names, flat, indented JSON and 2 decimals each, this
            // yields "-set -expand -base1 -all -normal -indent -local -name -flat -ji -d2 -m2".
            string line = RemObjects.Elements.RTL.String.Format("{0}{1}-{2} -{3} -{4} -{5} -{6} -{7} -{8} -{9} -{10} -{11} -{12}", type, qq, expand, valueType, altData, orient, indent, csvFmt, refType, jsonStruct, jsonFmt, fltDec, memDec);
            return line;
        }
        
        /// <summary>
        /// Help text for every switch; it lists the same spellings registered in DefineParameters
        /// and mapped in the Build*ParameterMap methods, so a new switch needs an entry in all of
        /// them and here.
        /// </summary>
        public static string UsageString() {
            string s = "\r\nProgram arguments: [-p ...] DEXi-file [-p ...] inp-file [ [-p ..." +
                ".] out-file ...]\r\n\r\nFiles:\r\n DEXi-file: input file containing a DE" +
                "Xi model (required, default ext .dxi)\r\n inp-file:  input file containin" +
                "g alternatives (required, except with -save)\r\n out-file:  zero or more " +
                "output files to contain evaluation results\r\n\r\nGeneral parameters:\r\n -" +
                "?, -help           display this help\r\n -l, -log, -verbose  display detai" +
                "led file-processing information\r\n -license            display license i" +
                "nformation\r\n -save, -dxi         do not load inp-file, use alternatives i" +
                "n DEXi-file\r\n -keep               keep DEXi-file alternatives, then overl" +
                "oad with inp-file\r\n\r\nEvaluation settings:\r\n -es or -set         set-ba" +
                "sed evaluation\r\n -ep or -prob        probabilistic evaluation\r\n -ef or " +
                "-fuzzy       fuzzy evaluation\r\n -efn or -fuzzynorm  normalized fuzzy eval" +
                "uation\r\n -e0 or -noexpand    do not modify undefined and empty values\r" +
                "\n -eu or -undefined   expand undefined values to full sets\r\n -ee or -em" +
                "pty       expand empty values to full sets\r\n -ex or -expand      expand un" +
                "defined and empty values to full sets\r\n -qq or -qq2         qualitative-qua" +
                "ntitative evaluation using QP optimization\r\n -qqold or -qq1      old-styl" +
                "e qualitative-quantitative evaluation (deprecated)\r\n -q0                 d" +
                "o not perform qualitative-quantitative evaluation\r\n\r\nOther parameters -" +
                "p are interpreted in left-to-right order.\r\n\r\nFile format parameters:\r\n " +
                "-tab                use tab-delimited format (default for *.tab files)\r\n " +
                "-csv                use comma-separated format (default for *.csv files)\r\n " +
                "-json               Json format (default at start and for *.json files)\r\n " +
                "-un or -name        refer to attributes by names (default, possibly ambiguo" +
                "us)\r\n -ui or -id          refer to attributes by Id tags (unambiguous)\r" +
                "\n -up or -path        refer to attributes by name paths (almost safe, verbo" +
                "se)\r\n -v0 or -base0       use \"base 0\" value format\r\n -v1 or -base1       " +
                "use \"base 1\" value format\r\n -vt or -text        use \"text\" value format\r" +
                "\n -vs or -strings     use DEXi strings to represent attribute values\r\n -aa" +
                " or -all         save all attributes\r\n -ab or -basic       save only basic" +
                " attributes\r\n -dn                 use \"n\" decimal places to display float" +
                "ing-point numbers\r\n -mn                 use \"n\" decimal places to display di" +
                "stributions\r\n                     the range for \"n\" is -1 (default) to 10\r" +
                "\n -r or -reset        reset all format parameters to that defined in DEXi" +
                "-file\r\n -x or -rx           reset an individual format parameter, where \"" +
                "x\" can be:\r\n                     u: attribute reference, v: value format" +
                ", a: attribute,\r\n                     i: indent, o: orientation, c: CSV f" +
                "ormat, j: Json format\r\n\r\nValid for tables (tab, csv):\r\n -ii or -indent:" +
                "     indent attributes according to their tree structure\r\n -in or -noind" +
                "ent:   do not indent attributes\r\n -on or -normal:     use normal data-tabl" +
                "e orientation (attributes \\ options)\r\n -ot or -transpose:  use transposed" +
                " orientation (options \\ attributes)\r\n \r\nCsv only:\r\n -ci or -invariant " +
                "  invariant (international) format\r\n -cl or -local       local-culture f" +
                "ormat\r\n \r\nJson only:\r\n -jf or -flat        flat format\r\n -jr or -recursi" +
                "ve   recursive (nested) format; -a* does not affect this format\r\n -ji     " +
                "            generate an indented (user-friendly) Json file (default)\r\n -jc" +
                " or -compact     generate a compact (computer-friendly) Json file\r\n\r\nJson" +
                " is a rich format, thus -id, -path and -name accumulate. Use -rj to reset." +
                "\r\nIn Json, -vs can be combined with one of -v0, -v1 or -vt. Use -rv to re" +
                "set.\r\n";
            return s;
        }
        
        /// <summary>
        /// Prints the help text to standard output.
        /// </summary>
        public static void Usage() {
            string s = UsageString();
            System.Console.Out.WriteLine(s);
        }
        
        /// <summary>
        /// Full license text shown for the -license switch.
        /// </summary>
        public static string LicenseString() {
            string s = "\r\nLICENSE\r\n\r\nDEXiEval: Command-line utility for batch DEXi evalua" +
                "tion\r\nCopyright (C) 2023-2025 Jane Doe\r\n\r\nDEXiEval is free software" +
                ": you can redistribute it and/or modify\r\nit under the terms of the GNU Gen" +
                "eral Public License as published by\r\nthe Free Software Foundation, either" +
                " version 3 of the License, or\r\n(at your option) any later version.\r\n\r\nDE" +
                "XiEval is distributed in the hope that it will be useful,\r\nbut WITHOUT ANY" +
                " WARRANTY; without even the implied warranty of\r\nMERCHANTABILITY or FITNESS" +
                " FOR A PARTICULAR PURPOSE. See the\r\nGNU General Public License for more de" +
                "tails.\r\n\r\nYou should have received a copy of the GNU General Public License" +
                "\r\nalong with this program. If not, see\r\n<https://www.gnu.org/licenses/gp" +
                "l-3.0.en.html>.\r\n\r\nDEXiEval uses third-party open-source software. Please" +
                " see\r\nACKNOWLEDGMENTS.md for the list and respective licenses.\r\n\r\nIf you" +
                " wish to use DEXiEval in a commercial, closed-source or non-GNU-GPL\r\napplic" +
                "ation, please contact licensing@vendor.example.\r\n";
            return s;
        }
        
        /// <summary>
        /// Prints the license text to standard output.
        /// </summary>
        public static void License() {
            string s = LicenseString();
            System.Console.Out.WriteLine(s);
        }
        
        /// <summary>
        /// Prints every collected error with an "Error: " prefix, then a blank line and a pointer
        /// to the help switch, and returns true. With no list given it uses fErrors; a null or
        /// empty list prints nothing and returns false.
        /// </summary>
        public static bool Errors(System.Collections.Generic.List<string> aErrors = null) {
            if (((aErrors) == (null)) 
                        && ((fErrors) != (null))) {
                aErrors = fErrors;
            }
            if (((aErrors) == (null)) 
                        || ((aErrors.Count) == (0))) {
                return false;
            }
            if ((aErrors) != (null)) {
                foreach (string e in aErrors) {
                    string s = ("Error: " + e);
                    System.Console.Out.WriteLine(s);
                }
            }
            // The list is emptied after printing, so with fErrors a second call returns false and
            // ErrorStatus turns false until new errors arrive.
            aErrors.Clear();
            System.Console.Out.WriteLine();
            string help = ("For help, run " + (SoftwareName + " -help or -?"));
            System.Console.Out.WriteLine(help);
            return true;
        }
        
        /// <summary>
        /// Registers all switches the parser accepts: three groups of switches without arguments,
        /// then -r with an optional string and -d and -m with optional numbers. Evaluation switches
        /// are registered with the same flag as general ones, and ProcessGeneralSettings handles
        /// both through one map.
        /// </summary>
        public static void DefineParameters() {
            fParameters = new ParameterDefinitions();
            System.Collections.Generic.IEnumerable<string> generalIds = new string[] {
                    ("?"),
                    ("help"),
                    ("l"),
                    ("log"),
                    ("verbose"),
                    ("license"),
                    ("save"),
                    ("dxi"),
                    ("keep")};
            fParameters.AddNoArgParameters(generalIds, false);
            System.Collections.Generic.IEnumerable<string> formatIds = new string[] {
                    ("tab"),
                    ("csv"),
                    ("json"),
                    ("un"),
                    ("name"),
                    ("ui"),
                    ("id"),
                    ("up"),
                    ("path"),
                    ("v0"),
                    ("base0"),
                    ("v1"),
                    ("base1"),
                    ("vt"),
                    ("text"),
                    ("vs"),
                    ("strings"),
                    ("aa"),
                    ("all"),
                    (""),
                    ("ab"),
                    ("basic"),
                    ("reset"),
                    ("u"),
                    ("v"),
                    ("a"),
                    ("i"),
                    ("o"),
                    ("c"),
                    ("j"),
                    ("ii"),
                    ("indent"),
                    ("in"),
                    ("noindent"),
                    ("i+"),
                    ("i-"),
                    ("on"),
                    ("normal"),
                    ("ot"),
                    ("transpose"),
                    ("transposed"),
                    ("ci"),
                    ("invariant"),
                    ("cl"),
                    ("local"),
                    ("jf"),
                    ("flat"),
                    ("jr"),
                    ("recursive"),
                    ("nested"),
                    ("ji"),
                    ("jc"),
                    ("compact")};
            fParameters.AddNoArgParameters(formatIds, true);
            System.Collections.Generic.IEnumerable<string> evaluationIds = new string[] {
                    ("es"),
                    ("set"),
                    ("ep"),
                    ("prob"),
                    ("ef"),
                    ("fuzzy"),
                    ("efn"),
                    ("fuzzynorm"),
                    ("e0"),
                    ("noexpand"),
                    ("eu"),
                    ("undefined"),
                    ("ee"),
                    ("empty"),
                    ("ex"),
                    ("expand"),
                    ("q0"),
                    ("qq"),
                    ("qq2"),
                    ("qqold"),
                    ("qq1")};
            fParameters.AddNoArgParameters(evaluationIds, false);
            // -r takes an optional letter; ResetSettings treats an empty argument as "reset
            // everything" and a letter as one parameter.
            fParameters.AddParameter(new ParameterDefinition("r", ParameterType.StringArg, ArgumentType.Optional));
            // -d and -m accept -1 to 10 with -1 as default, matching the range given in the help
            // text.
            fParameters.AddParameter(new ParameterDefinition("d", ParameterType.NumArg, ArgumentType.Optional)).SetRange(-1, -1, 10);
            fParameters.AddParameter(new ParameterDefinition("m", ParameterType.NumArg, ArgumentType.Optional)).SetRange(-1, -1, 10);
        }
        
        /// <summary>
        /// Parser errors are appended to fErrors rather than thrown, and a null result means no
        /// errors; this must run after DefineParameters.
        /// </summary>
        public static void ParseArguments(string[] args) {
            fArguments = new ProgramArguments();
            System.Collections.Generic.List<string> errors = fArguments.Parse(args, fParameters);
            if ((errors) != (null)) {
                fErrors.AddRange(errors);
            }
        }
        
        /// <summary>
        /// Builds fresh general settings from the general and evaluation switches in argument
        /// order. A later switch overrides an earlier one, so "-set -prob" ends with probabilistic
        /// evaluation and "-ex -e0" ends with no expansion. Each switch resolves through the lookup
        /// map to a case number, and an unknown spelling becomes an error instead of an exception.
        /// </summary>
        public static void ProcessGeneralSettings() {
            fGeneral = new GeneralSettings();
            System.Collections.Generic.List<ProgramArgument> arguments = fArguments.GeneralArguments;
            if ((arguments) != (null)) {
                foreach (ProgramArgument par in arguments) {
                    string id = par.Id;
                    int idx;
                    // The map is built on the first switch and reused from the field for the rest
                    // of the loop and later calls.
                    System.Collections.Generic.Dictionary<string, int> map = (fGeneralParameterMap) != (null) ? fGeneralParameterMap : BuildGeneralParameterMap();
                    // A null id or a spelling missing from the map is forced to -1 so it falls to
                    // the default branch and is reported.
                    if (((id) == (null)) 
                                || !(map.TryGetValue(id, out idx))) {
                        idx = -1;
                    }
                    switch (idx) {
                        case 0 /* "?", "help" */:
                        {
                            fGeneral.Help = true;
                            break;
                        }
                        case 1 /* "l", "log", "verbose" */:
                        {
                            fGeneral.Verbose = true;
                            break;
                        }
                        case 2 /* "license" */:
                        {
                            fGeneral.License = true;
                            break;
                        }
                        case 3 /* "save", "dxi" */:
                        {
                            fGeneral.Save = true;
                            break;
                        }
                        case 4 /* "keep" */:
                        {
                            fGeneral.Keep = true;
                            break;
                        }
                        case 5 /* "es", "set" */:
                        {
                            fGeneral.EvalType = DexiLibrary.EvaluationType.Set;
                            break;
                        }
                        case 6 /* "ep", "prob" */:
                        {
                            fGeneral.EvalType = DexiLibrary.EvaluationType.Prob;
                            break;
                        }
                        case 7 /* "ef", "fuzzy" */:
                        {
                            fGeneral.EvalType = DexiLibrary.EvaluationType.Fuzzy;
                            break;
                        }
                        case 8 /* "efn", "fuzzynorm" */:
                        {
                            fGeneral.EvalType = DexiLibrary.EvaluationType.FuzzyNorm;
                            break;
                        }
                        case 9 /* "q0" */:
                        {
                            fGeneral.OffEvalType = OffEvaluationType.None;
                            break;
                        }
                        case 10 /* "qq", "qq2" */:
                        {
                            fGeneral.OffEvalType = OffEvaluationType.QQ2;
                            break;
                        }
                        case 11 /* "qqold", "qq1" */:
                        {
                            fGeneral.OffEvalType = OffEvaluationType.QQ1;
                            break;
                        }
                        // The four expand switches set both flags at once: e0 clears both, ex sets
                        // both, eu sets only undefined, ee sets only empty.
                        case 12 /* "e0", "noexpand" */:
                        {
                            SetExpand(false, false);
                            break;
                        }
                        case 13 /* "ex", "expand" */:
                        {
                            SetExpand(true, true);
                            break;
                        }
                        case 14 /* "eu", "undefined" */:
                        {
                            SetExpand(true, false);
                            break;
                        }
                        case 15 /* "ee", "empty" */:
                        {
                            SetExpand(false, true);
                            break;
                        }
                        default:
                        {
                            AddError(("Unexpected general parameter: " + par.Id));
                            break;
                        }
                    }
                }
            }
            // Verbose output starts with the license notice, then the active mode lines, so all
            // switches must be processed before Verbose, Save or Keep are read here.
            if (Verbose) {
                System.Console.Out.WriteLine(LicenseSummary);
                System.Console.Out.WriteLine();
            }
            if ((Verbose) 
                        && Save) {
                System.Console.Out.WriteLine("Save mode");
            }
            if ((Verbose) 
                        && Keep) {
                System.Console.Out.WriteLine("Keep mode");
            }
        }
        
        /// <summary>
        /// Checks the positional file count. No file at all misses the DEXi file. In save mode one
        /// file suffices, otherwise a second file with the data is required. For example, one name
        /// without -save reports the missing data file. Output files beyond these are optional.
        /// </summary>
        public static void CheckParameters() {
            int n = fArguments.Files.Count;
            if (n < 1) {
                AddError("Input file required: DEXi-file");
            }
            else if ((!(Save)) 
                        && (n < 2)) {
                AddError("Input file required: data about decision alternatives");
            }
        }
        
        /// <summary>
        /// Applies general settings to the model's settings. The evaluation type is always copied,
        /// and the expand flags only when a switch set them. If the model has no JSON settings,
        /// defaults are created and the JSON attribute elements are derived from the model's own
        /// identification and value settings.
        /// </summary>
        public static void InitSettings() {
            fModel.Settings.EvalType = fGeneral.EvalType;
            if (fGeneral.UndefExpand.HasValue) {
                fModel.Settings.ExpandUndef = fGeneral.UndefExpand.GetValueOrDefault();
            }
            if (fGeneral.EmptyExpand.HasValue) {
                fModel.Settings.ExpandEmpty = fGeneral.EmptyExpand.GetValueOrDefault();
            }
            if (fModel.Settings.JsonSettings == null) {
                fModel.Settings.JsonSettings = new DexiLibrary.DexiJsonSettings();
                fModel.Settings.JsonSettings.SetDefaults();
                // The model's settings are passed explicitly here, since fCurrentSettings may not
                // yet be set at this point.
                SettingsToJson(fModel.Settings);
            }
            // Forced on every run, so JSON output carries alternatives without the model whatever
            // the model file asked for.
            fModel.Settings.JsonSettings.IncludeModel = false;
            fModel.Settings.JsonSettings.IncludeAlternatives = true;
        }
        
        /// <summary>
        /// Rebuilds the JSON view from tabular-style settings. It adds one identifier element
        /// chosen by AttId, Value or NumValue depending on string values, and Offset whenever qq
        /// evaluation is on. Attribute types are Basic, plus Aggregate when all attributes are
        /// saved. It replaces AlternativeElements as a whole, dropping anything merged earlier by
        /// AddJsonElement, and needs non-null JsonSettings and fGeneral.
        /// </summary>
        public static void SettingsToJson(DexiLibrary.DexiSettings aSettings = null) {
            if ((aSettings) == (null)) {
                aSettings = fCurrentSettings;
            }
            System.Collections.Generic.List<DexiLibrary.DexiJsonAttributeElement> elements = new System.Collections.Generic.List<DexiLibrary.DexiJsonAttributeElement>();
            if (aSettings.AttId == DexiLibrary.AttributeIdentification.Name) {
                elements.Add(DexiLibrary.DexiJsonAttributeElement.Name);
            }
            else if (aSettings.AttId == DexiLibrary.AttributeIdentification.Id) {
                elements.Add(DexiLibrary.DexiJsonAttributeElement.Id);
            }
            else if (aSettings.AttId == DexiLibrary.AttributeIdentification.Path) {
                elements.Add(DexiLibrary.DexiJsonAttributeElement.Path);
            }
            if (aSettings.UseDexiStringValues) {
                elements.Add(DexiLibrary.DexiJsonAttributeElement.Value);
            }
            else {
                elements.Add(DexiLibrary.DexiJsonAttributeElement.NumValue);
            }
            // Offsets are listed only when EvaluateOffsets can produce offset alternatives, that
            // is when qq evaluation is not None.
            if (fGeneral.OffEvalType != OffEvaluationType.None) {
                elements.Add(DexiLibrary.DexiJsonAttributeElement.Offset);
            }
            aSettings.JsonSettings.AlternativeElements = ((int)(DexiLibrary.DexiJsonSettings.SetElements(elements)));
            aSettings.JsonSettings.UseDexiStringValues = aSettings.UseDexiStringValues;
            aSettings.JsonSettings.ValueFormat = aSettings.ValueType;
            aSettings.JsonSettings.AttributeTypes = ((int)(DexiLibrary.DexiJsonAttIdentifier.Basic));
            if (aSettings.AltDataAll) {
                aSettings.JsonSettings.AttributeTypes = DexiUtils.Utils.AddFlag(aSettings.JsonSettings.AttributeTypes.GetValueOrDefault(), ((int)(DexiLibrary.DexiJsonAttIdentifier.Aggregate)));
            }
        }
        
        /// <summary>
        /// Offset alternatives are cleared to null when there are no alternatives or qq evaluation
        /// is off; otherwise the model evaluates them, passing true for QQ2 and false for QQ1.
        /// </summary>
        public static void EvaluateOffsets() {
            fModel.OffAlternatives = (((fModel.AltCount) == (0)) 
                        || ((fGeneral.OffEvalType) == (OffEvaluationType.None))) ? null : fModel.EvaluateWithOffsets((fGeneral.OffEvalType) == (OffEvaluationType.QQ2));
            int cnt = DexiUtils.Utils.ListCount<DexiLibrary.DexiOffAlternative>(fModel.OffAlternatives);
            if ((Verbose) 
                        && (cnt > 0)) {
                // A count above zero requires offset alternatives, which only QQ1 or QQ2 produce,
                // so the label is "QQold" exactly for QQ1.
                string s = RemObjects.Elements.RTL.String.Format("Evaluated {0} alternatives using the {1} method", cnt, (fGeneral.OffEvalType != OffEvaluationType.QQ2) ? "QQold" : "QQ2");
                System.Console.Out.WriteLine(s);
            }
        }
        
        /// <summary>
        /// Prepares the loaded model in a fixed order: settings first, so the verbose line shows
        /// the final values; then removal of the file's own alternatives unless -keep or -save asks
        /// to use them; then offset evaluation.
        /// </summary>
        public static void PrepareDexiModel() {
            InitSettings();
            if (Verbose) {
                string s = RemObjects.Elements.RTL.String.Format("Model settings: {0}", SettingsInfo(fModel.Settings, null));
                System.Console.Out.WriteLine(s);
            }
            // With -keep the file's alternatives stay and loaded data is added to them; with -save
            // they are the only data, since LoadAlternatives returns at once.
            if (((fModel.AltCount) > (0)) 
                        && ((!(Keep)) 
                        && (!(Save)))) {
                // Deleting index 0 until the count reaches zero empties the list one entry at a
                // time, without indexing past its end as entries shift down.
                while ((fModel.AltCount) > (0)) {
                    fModel.DeleteAlternative(0);
                }
                if (Verbose) {
                    System.Console.Out.WriteLine("Existing alternatives deleted from the model");
                }
            }
            // Offsets are computed here for the alternatives that remain; LoadAlternatives repeats
            // this after adding new data.
            EvaluateOffsets();
        }
        
        /// <summary>
        /// Reads alternatives from a JSON file. On success it prints any reader warnings, adds the
        /// alternatives to the model and re-evaluates the model. On failure the reader's errors are
        /// queued in fErrors and the model is left unchanged.
        /// </summary>
        public static void LoadJson(string aFileName) {
            DexiLibrary.DexiJsonReader reader = new DexiLibrary.DexiJsonReader();
            DexiLibrary.DexiJsonReaderResponse response = reader.LoadAlternativesFromFile(aFileName, fModel);
            if (response.Success) {
                if (response.Warnings.Count > 0) {
                    if (response.Warnings != null) {
                        foreach (string w in response.Warnings) {
                            string s = ("Warning: " + w);
                            System.Console.Out.WriteLine(s);
                        }
                    }
                }
                DexiLibrary.DexiAlternatives alternatives = response.Alternatives;
                if (Verbose) {
                    string s = RemObjects.Elements.RTL.String.Format("Loaded {0} alternatives", alternatives.AltCount);
                    System.Console.Out.WriteLine(s);
                }
                fModel.AddAlternatives(alternatives, true, false);
                fModel.Evaluate(DexiLibrary.EvaluationType.Undefined);
            }
            else if (response.Errors != null) {
                fErrors.AddRange(response.Errors);
            }
        }
        
        /// <summary>
        /// Reads a CSV or tab-delimited table, laid out by the current format settings so that
        /// format switches given before the data file take effect. Any format other than Csv goes
        /// to the tab reader.
        /// </summary>
        public static void LoadTabular(string aFileName, FileFormat aFormat) {
            DexiLibrary.DexiAlternativesTable table = new DexiLibrary.DexiAlternativesTable(fModel);
            table.Settings = fCurrentSettings;
            if (aFormat == FileFormat.Csv) {
                table.LoadFromCSVFile(aFileName, fModel);
            }
            else {
                table.LoadFromTabFile(aFileName, fModel);
            }
            if (Verbose) {
                string s = RemObjects.Elements.RTL.String.Format("Loaded {0} alternatives", table.AltCount);
                System.Console.Out.WriteLine(s);
            }
            // Attributes in the file that match none in the model give only a printed warning, not
            // an error, and loading continues.
            string un = table.UnmatchedAttributes;
            if (!(RemObjects.Elements.RTL.String.IsNullOrEmpty(un))) {
                string s = RemObjects.Elements.RTL.String.Format("Warning: Unmatched attributes: {0}", un);
                System.Console.Out.WriteLine(s);
            }
            // The table's alternatives are written into the model; the returned value is
            // discarded.
            _ = table.SaveToModel(false);
        }
        
        /// <summary>
        /// Loads the data file named second on the command line, unless save mode uses the DEXi
        /// file's own alternatives. Indexing Files[1] relies on CheckParameters having required a
        /// second file outside save mode.
        /// </summary>
        public static void LoadAlternatives() {
            if (Save) {
                return;
            }
            string srcFn = fArguments.Files[1];
            // The name goes through MakeExtension and becomes a full path before the format is
            // chosen from it, and this full path appears in messages.
            srcFn = RemObjects.Elements.RTL.Path.GetFullPath(MakeExtension(srcFn));
            FileFormat fmt = FileFormatOf(srcFn);
            if (Verbose) {
                string s = RemObjects.Elements.RTL.String.Format("Loading data from {0} using -{1} format", srcFn, FileFormatString(fmt));
                System.Console.Out.WriteLine(s);
                s = RemObjects.Elements.RTL.String.Format("Using settings: {0}", SettingsInfo(fCurrentSettings, null));
                System.Console.Out.WriteLine(s);
            }
            // A missing data file is queued as an error instead of throwing, and no evaluation or
            // offset step runs for it.
            if (!(System.IO.File.Exists(srcFn))) {
                AddError(RemObjects.Elements.RTL.String.Format("Data file {0} not found", srcFn));
            }
            else {
                if (fmt == FileFormat.Json) {
                    LoadJson(srcFn);
                }
                else {
                    LoadTabular(srcFn, fmt);
                }
                if (Verbose) {
                    string s = RemObjects.Elements.RTL.String.Format("Evaluated {0} alternatives", fModel.AltCount);
                    System.Console.Out.WriteLine(s);
                }
                // Offsets are recomputed after loading so they cover the newly added alternatives.
                EvaluateOffsets();
            }
        }
        
        /// <summary>
        /// Writes evaluation results to one output file, choosing JSON or a table from the file
        /// name. JSON is saved from the model with the current JSON settings. Tables are filled
        /// from the model, offsets included, and saved as CSV or tab-delimited text. Verbose output
        /// passes the general settings so the qq method is shown.
        /// </summary>
        public static void SaveToFile(string aFileName) {
            string dstFn = RemObjects.Elements.RTL.Path.GetFullPath(MakeExtension(aFileName));
            FileFormat fmt = FileFormatOf(dstFn);
            if (Verbose) {
                string s = RemObjects.Elements.RTL.String.Format("Writing data to {0} using -{1} format", dstFn, FileFormatString(fmt));
                System.Console.Out.WriteLine(s);
                s = RemObjects.Elements.RTL.String.Format("Using settings: {0}", SettingsInfo(fCurrentSettings, fGeneral));
                System.Console.Out.WriteLine(s);
            }
            if (fmt == FileFormat.Json) {
                fModel.SaveToJsonFile(dstFn, fCurrentSettings.JsonSettings);
                fOutputCount++;
            }
            else {
                DexiLibrary.DexiOffAlternativesTable table = new DexiLibrary.DexiOffAlternativesTable(fModel);
                table.Settings = fCurrentSettings;
                _ = table.LoadFromModel(fModel, false);
                if (fmt == FileFormat.Csv) {
                    table.SaveToCSVFile(dstFn);
                }
                else {
                    table.SaveToTabFile(dstFn);
                }
                fOutputCount++;
            }
            if (Verbose) {
                System.Console.Out.WriteLine("Written");
            }
        }
        
        /// <summary>
        /// Restores format settings from the model's settings. An empty argument copies all of
        /// them, and a single letter copies one, case-insensitively, so "-rU" equals "-ru". An
        /// unknown letter throws EDexiEvalError rather than queueing an error. The JSON view is
        /// then rebuilt, which also discards identifier elements merged earlier by AddJsonElement.
        /// </summary>
        public static void ResetSettings(string aPar) {
            if (RemObjects.Elements.RTL.String.IsNullOrEmpty(aPar)) {
                fCurrentSettings.Assign(fModel.Settings);
            }
            else {
                switch (aPar.ToLower()) {
                    case "u":
                    {
                        fCurrentSettings.AttId = fModel.Settings.AttId;
                        break;
                    }
                    case "v":
                    {
                        fCurrentSettings.ValueType = fModel.Settings.ValueType;
                        break;
                    }
                    case "a":
                    {
                        fCurrentSettings.AltDataAll = fModel.Settings.AltDataAll;
                        break;
                    }
                    case "i":
                    {
                        fCurrentSettings.AltLevels = fModel.Settings.AltLevels;
                        break;
                    }
                    case "o":
                    {
                        fCurrentSettings.AltTranspose = fModel.Settings.AltTranspose;
                        break;
                    }
                    case "c":
                    {
                        fCurrentSettings.CsvInvariant = fModel.Settings.CsvInvariant;
                        break;
                    }
                    // Only structure and indentation are restored for "j"; both settings objects
                    // must already have JSON settings.
                    case "j":
                    {
                        fCurrentSettings.JsonSettings.StructureFormat = fModel.Settings.JsonSettings.StructureFormat;
                        fCurrentSettings.JsonSettings.JsonIndent = fModel.Settings.JsonSettings.JsonIndent;
                        break;
                    }
                    default:
                    {
                        throw new EDexiEvalError($"Unexpected reset parameter \"{aPar}\"");
                    }
                }
            }
            SettingsToJson();
        }
        
        /// <summary>
        /// This and the following mode properties read fGeneral directly, so they are valid only
        /// after ProcessGeneralSettings.
        /// </summary>
        public static bool Help {
            get {
                return fGeneral.Help;
            }
        }
        
        public static bool ShowLicense {
            get {
                return fGeneral.License;
            }
        }
        
        public static bool Verbose {
            get {
                return fGeneral.Verbose;
            }
        }
        
        public static bool Keep {
            get {
                return fGeneral.Keep;
            }
        }
        
        public static bool Save {
            get {
                return fGeneral.Save;
            }
        }
        
        /// <summary>
        /// True while queued errors remain; Errors clears the list, so this turns false after
        /// errors are printed.
        /// </summary>
        public static bool ErrorStatus {
            get {
                return (fErrors.Count) > (0);
            }
        }
        
        /// <summary>
        /// Fills the general lookup once and stores it in the shared field. The numbers must equal
        /// the case labels in ProcessGeneralSettings, and aliases share a number. Capacity 30 is
        /// exactly the number of spellings added. Dictionary.Add throws on a repeated key, so each
        /// spelling may appear only once.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, int> BuildGeneralParameterMap() {
            System.Collections.Generic.Dictionary<string, int> map = new System.Collections.Generic.Dictionary<string, int>(30);
            map.Add("?", 0);
            map.Add("help", 0);
            map.Add("l", 1);
            map.Add("log", 1);
            map.Add("verbose", 1);
            map.Add("license", 2);
            map.Add("save", 3);
            map.Add("dxi", 3);
            map.Add("keep", 4);
            map.Add("es", 5);
            map.Add("set", 5);
            map.Add("ep", 6);
            map.Add("prob", 6);
            map.Add("ef", 7);
            map.Add("fuzzy", 7);
            map.Add("efn", 8);
            map.Add("fuzzynorm", 8);
            map.Add("q0", 9);
            map.Add("qq", 10);
            map.Add("qq2", 10);
            map.Add("qqold", 11);
            map.Add("qq1", 11);
            map.Add("e0", 12);
            map.Add("noexpand", 12);
            map.Add("ex", 13);
            map.Add("expand", 13);
            map.Add("eu", 14);
            map.Add("undefined", 14);
            map.Add("ee", 15);
            map.Add("empty", 15);
            fGeneralParameterMap = map;
            return map;
        }
        
        /// <summary>
        /// Fills the format lookup once and stores it in the shared field. Aliases share a number,
        /// such as "ii", "indent" and "i+" all 12. The single letters used by reset get their own
        /// numbers, so "i" (28) differs from "ii" (12). Capacity 55 equals the number of spellings
        /// added, and a duplicate spelling would throw from Dictionary.Add.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, int> BuildFormatParameterMap() {
            System.Collections.Generic.Dictionary<string, int> map = new System.Collections.Generic.Dictionary<string, int>(55);
            map.Add("json", 0);
            map.Add("tab", 1);
            map.Add("csv", 2);
            map.Add("un", 3);
            map.Add("name", 3);
            map.Add("ui", 4);
            map.Add("id", 4);
            map.Add("up", 5);
            map.Add("path", 5);
            map.Add("v0", 6);
            map.Add("base0", 6);
            map.Add("v1", 7);
            map.Add("base1", 7);
            map.Add("vt", 8);
            map.Add("text", 8);
            map.Add("vs", 9);
            map.Add("strings", 9);
            map.Add("aa", 10);
            map.Add("all", 10);
            map.Add("ab", 11);
            map.Add("basic", 11);
            map.Add("ii", 12);
            map.Add("indent", 12);
            map.Add("i+", 12);
            map.Add("in", 13);
            map.Add("noindent", 13);
            map.Add("i-", 13);
            map.Add("on", 14);
            map.Add("normal", 14);
            map.Add("ot", 15);
            map.Add("transpose", 15);
            map.Add("transposed", 15);
            map.Add("ci", 16);
            map.Add("invariant", 16);
            map.Add("cl", 17);
            map.Add("local", 17);
            map.Add("jf", 18);
            map.Add("flat", 18);
            map.Add("jr", 19);
            map.Add("recursive", 19);
            map.Add("nested", 19);
            map.Add("ji", 20);
            map.Add("jc", 21);
            map.Add("compact", 21);
            // Numeric and string-argument switches -d, -m and -r share this lookup with the plain
            // format switches.
            map.Add("d", 22);
            map.Add("m", 23);
            map.Add("r", 24);
            map.Add("reset", 24);
            map.Add("u", 25);
            map.Add("v", 26);
            map.Add("a", 27);
            map.Add("i", 28);
            map.Add("o", 29);
            map.Add("c", 30);
            map.Add("j", 31);
            fFormatParameterMap = map;
            return map;
        }
    }
}
