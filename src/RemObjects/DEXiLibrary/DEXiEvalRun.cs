/*
 * Runs one command-line evaluation. Run prints the banner, then defines and parses arguments,
 * processes general settings, handles help and licence requests, checks parameters, loads the DEXi
 * model, evaluates it and hands the positional arguments to InterpretArguments. After each stage
 * that can record errors, Run calls Errors() and stops if it returns true, so each later stage can
 * rely on the earlier ones. State passes through static fields: LoadDexiModel sets fModel,
 * InterpretArguments resets fCurrentSettings and fFileFormat and then changes them argument by
 * argument, and a zero fOutputCount at the end triggers a warning.
 */
namespace DEXiEval {
    
    
    internal partial class DEXiEval {
        
        /// <summary>
        /// Builds the banner that Run prints first: SoftwareName, then RunVersion in parentheses,
        /// then SoftwareVersion, separated by spaces.
        /// </summary>
        public static string SoftwareInfo() {
            return RemObjects.Elements.RTL.String.Format("{0} ({1}) {2}", SoftwareName, RunVersion, SoftwareVersion);
        }
        
        /// <summary>
        /// Chooses the format from the extension, lower-cased first, so "out.CSV" gives Csv. Any
        /// other or missing extension falls back to the current fFileFormat, which
        /// InterpretArguments sets from the json, tab and csv switches.
        /// </summary>
        public static FileFormat FileFormatOf(string aFileName) {
            FileFormat fmt;
            switch (System.IO.Path.GetExtension(aFileName).ToLower()) {
                case ".json":
                {
                    fmt = FileFormat.Json;
                    break;
                }
                case ".csv":
                {
                    fmt = FileFormat.Csv;
                    break;
                }
                case ".tab":
                {
                    fmt = FileFormat.Tab;
                    break;
                }
                default:
                {
                    fmt = fFileFormat;
                    break;
                }
            }
            return fmt;
        }
        
        /// <summary>
        /// A name that already has any extension is returned unchanged, even if that extension is
        /// not json, csv or tab. Otherwise the text of the current fFileFormat is appended after a
        /// dot.
        /// </summary>
        public static string MakeExtension(string aFileName) {
            if (System.IO.Path.HasExtension(aFileName)) {
                return aFileName;
            }
            return (aFileName + ("." + FileFormatString(fFileFormat)));
        }
        
        public static void LoadDexiModel() {
            // The first file argument names the model. A name without an extension gets ".dxi", so
            // "car" becomes "car.dxi", which is then resolved to a full path.
            string fn = fArguments.Files[0];
            if (!(System.IO.Path.HasExtension(fn))) {
                fn = (fn + ".dxi");
            }
            fn = RemObjects.Elements.RTL.Path.GetFullPath(fn);
            // A missing file records an error and returns with fModel untouched; Run checks
            // Errors() next and stops before fModel is used.
            if (!(System.IO.File.Exists(fn))) {
                AddError(RemObjects.Elements.RTL.String.Format("DEXi file {0} not found", fn));
                return;
            }
            // A fresh DexiModel replaces any earlier one before loading.
            fModel = new DexiLibrary.DexiModel();
            fModel.LoadFromFile(fn);
            if (Verbose) {
                string s = RemObjects.Elements.RTL.String.Format("Loaded DEXi model {0}: {1}", fn, ModelInfo());
                System.Console.Out.WriteLine(s);
            }
        }
        
        /// <summary>
        /// Choosing a base-0, base-1 or text value format also turns off the general DEXi-strings
        /// flag and passes NumValue to AddJsonElement. The JSON value format is kept the same as
        /// the general one.
        /// </summary>
        protected static void SetValueType(DexiLibrary.ValueStringType aType) {
            fCurrentSettings.ValueType = aType;
            fCurrentSettings.UseDexiStringValues = false;
            fCurrentSettings.JsonSettings.ValueFormat = aType;
            AddJsonElement(DexiLibrary.DexiJsonAttributeElement.NumValue);
        }
        
        public static void InterpretArguments() {
            // Settings start as a copy of the model file's settings, and the format starts as
            // Json. Each positional argument then changes them in order, so a switch affects only
            // the file arguments that come after it.
            fCurrentSettings = new DexiLibrary.DexiSettings();
            fCurrentSettings.Assign(fModel.Settings);
            fFileFormat = FileFormat.Json;
            int fileIdx = 0;
            // The parameter map is built only when fFormatParameterMap is null. An id missing from
            // the map becomes -1 and falls to the error branch.
            System.Collections.Generic.Dictionary<string, int> map = (fFormatParameterMap) != (null) ? fFormatParameterMap : BuildFormatParameterMap();
            foreach (ProgramArgument par in fArguments.PositionalArguments) {
                // Once ErrorStatus is true, no further arguments are applied, so no later file is
                // saved.
                if (ErrorStatus) {
                    break;
                }
                string id = par.Id;
                int idx;
                // An argument without an id is a file name. The first is skipped. The second is
                // passed to LoadAlternatives when Save is false and saved otherwise. Every later
                // one is saved with the settings built up so far.
                if ((id) == (null)) {
                    if ((fileIdx == 1) && !(Save)) {
                        LoadAlternatives();
                    }
                    else if (fileIdx > 0) {
                        SaveToFile(par.StringValue);
                    }
                    fileIdx++;
                    continue;
                }
                if (!(map.TryGetValue(id, out idx))) {
                    idx = -1;
                }
                switch (idx) {
                    case 0 /* "json" */:
                    {
                        fFileFormat = FileFormat.Json;
                        break;
                    }
                    case 1 /* "tab" */:
                    {
                        fFileFormat = FileFormat.Tab;
                        break;
                    }
                    case 2 /* "csv" */:
                    {
                        fFileFormat = FileFormat.Csv;
                        break;
                    }
                    // Of several identification switches, the last one decides AttId. Each one
                    // also passes its own reference element to AddJsonElement.
                    case 3 /* "un", "name" */:
                    {
                        fCurrentSettings.AttId = DexiLibrary.AttributeIdentification.Name;
                        AddJsonElement(DexiLibrary.DexiJsonAttributeElement.Name);
                        break;
                    }
                    case 4 /* "ui", "id" */:
                    {
                        fCurrentSettings.AttId = DexiLibrary.AttributeIdentification.Id;
                        AddJsonElement(DexiLibrary.DexiJsonAttributeElement.Id);
                        break;
                    }
                    case 5 /* "up", "path" */:
                    {
                        fCurrentSettings.AttId = DexiLibrary.AttributeIdentification.Path;
                        AddJsonElement(DexiLibrary.DexiJsonAttributeElement.Path);
                        break;
                    }
                    case 6 /* "v0", "base0" */:
                    {
                        SetValueType(DexiLibrary.ValueStringType.Base0);
                        break;
                    }
                    case 7 /* "v1", "base1" */:
                    {
                        SetValueType(DexiLibrary.ValueStringType.Base1);
                        break;
                    }
                    case 8 /* "vt", "text" */:
                    {
                        SetValueType(DexiLibrary.ValueStringType.Text);
                        break;
                    }
                    case 9 /* "vs", "strings" */:
                    {
                        // A later v0, v1 or vt switch clears this general flag again through
                        // SetValueType, but it leaves the JSON flag set here.
                        fCurrentSettings.UseDexiStringValues = true;
                        fCurrentSettings.JsonSettings.UseDexiStringValues = true;
                        AddJsonElement(DexiLibrary.DexiJsonAttributeElement.Value);
                        break;
                    }
                    case 10 /* "aa", "all" */:
                    {
                        fCurrentSettings.AltDataAll = true;
                        // AttributeTypes is nullable; an unset value counts as no flags before
                        // Aggregate is added. In flat form SaveToJsonFile lists only attributes
                        // whose basic or aggregate flag is set.
                        fCurrentSettings.JsonSettings.AttributeTypes = DexiUtils.Utils.AddFlag(fCurrentSettings.JsonSettings.AttributeTypes.GetValueOrDefault(), ((int)(DexiLibrary.DexiJsonAttIdentifier.Aggregate)));
                        break;
                    }
                    case 11 /* "ab", "basic" */:
                    {
                        fCurrentSettings.AltDataAll = false;
                        fCurrentSettings.JsonSettings.AttributeTypes = DexiUtils.Utils.RemoveFlag(fCurrentSettings.JsonSettings.AttributeTypes.GetValueOrDefault(), ((int)(DexiLibrary.DexiJsonAttIdentifier.Aggregate)));
                        break;
                    }
                    case 12 /* "ii", "indent", "i+" */:
                    {
                        fCurrentSettings.AltLevels = true;
                        break;
                    }
                    case 13 /* "in", "noindent", "i-" */:
                    {
                        fCurrentSettings.AltLevels = false;
                        break;
                    }
                    case 14 /* "on", "normal" */:
                    {
                        fCurrentSettings.AltTranspose = false;
                        break;
                    }
                    case 15 /* "ot", "transpose", "transposed" */:
                    {
                        fCurrentSettings.AltTranspose = true;
                        break;
                    }
                    case 16 /* "ci", "invariant" */:
                    {
                        fCurrentSettings.CsvInvariant = true;
                        break;
                    }
                    case 17 /* "cl", "local" */:
                    {
                        fCurrentSettings.CsvInvariant = false;
                        break;
                    }
                    case 18 /* "jf", "flat" */:
                    {
                        fCurrentSettings.JsonSettings.StructureFormat = DexiLibrary.DexiJsonStructureFormat.Flat;
                        break;
                    }
                    case 19 /* "jr", "recursive", "nested" */:
                    {
                        fCurrentSettings.JsonSettings.StructureFormat = DexiLibrary.DexiJsonStructureFormat.Recursive;
                        break;
                    }
                    case 20 /* "ji" */:
                    {
                        fCurrentSettings.JsonSettings.JsonIndent = true;
                        break;
                    }
                    case 21 /* "jc", "compact" */:
                    {
                        fCurrentSettings.JsonSettings.JsonIndent = false;
                        break;
                    }
                    case 22 /* "d" */:
                    {
                        // A switch given without an integer sets 0 decimals, through
                        // GetValueOrDefault.
                        fCurrentSettings.FltDecimals = par.IntegerValue.GetValueOrDefault();
                        break;
                    }
                    case 23 /* "m" */:
                    {
                        fCurrentSettings.MemDecimals = par.IntegerValue.GetValueOrDefault();
                        break;
                    }
                    case 24 /* "r", "reset" */:
                    {
                        // The reset switch passes its own value to ResetSettings.
                        ResetSettings(par.StringValue);
                        break;
                    }
                    // Each single-letter group switch passes its own id to ResetSettings.
                    case 25 /* "u" */:
                    case 26 /* "v" */:
                    case 27 /* "a" */:
                    case 28 /* "i" */:
                    case 29 /* "o" */:
                    case 30 /* "c" */:
                    case 31 /* "j" */:
                    {
                        ResetSettings(id);
                        break;
                    }
                    default:
                    {
                        AddError(("Unexpected format parameter: " + id));
                        break;
                    }
                }
            }
        }
        
        public static void Run(string[] args, string aVersion) {
            // RunVersion and fOutputCount are set before anything else, so the banner and the
            // final warning refer to this run.
            RunVersion = aVersion;
            fOutputCount = 0;
            System.Console.Out.WriteLine(SoftwareInfo());
            try {
                DefineParameters();
                ParseArguments(args);
                if (Errors()) {
                    return;
                }
                ProcessGeneralSettings();
                if (Errors()) {
                    return;
                }
                // Help and licence can both be shown. Either one ends the run before parameters
                // are checked or a model is loaded.
                if (Help) {
                    Usage();
                }
                if (ShowLicense) {
                    License();
                }
                if ((Help) 
                            || (ShowLicense)) {
                    return;
                }
                CheckParameters();
                if (Errors()) {
                    return;
                }
                LoadDexiModel();
                if (Errors()) {
                    return;
                }
                PrepareDexiModel();
                // Undefined lets Evaluate pick the evaluation type from the settings or from the
                // file. Aggregate values are therefore computed before any file argument is
                // processed.
                fModel.Evaluate(DexiLibrary.EvaluationType.Undefined);
                InterpretArguments();
                if (Errors()) {
                    return;
                }
                if ((fOutputCount) == (0)) {
                    System.Console.Out.WriteLine("Warning: No output files written");
                }
            }
            catch (System.Exception e) {
                // An exception from any stage becomes an error message and is reported through
                // Errors(). The run then ends without rethrowing.
                AddError(("Exception: " + e.Message));
                Errors();
            }
        }
    }
}
