/*
 * Parses command-line arguments against a table of parameter definitions. ParameterDefinitions
 * keys each definition by its lower-cased id and, in Match, turns one argument string into a
 * ProgramArgument or an error message. Text without a prefix becomes a file argument tied to a
 * private definition with a null id. Otherwise Match tries an exact no-argument id first, then the
 * first definition whose id starts the text, taking the remainder as a string or integer value.
 * ProgramArguments.Parse runs Match over every argument, so all definitions must be added before
 * it is called.
 */
namespace DEXiEval;

using System.Collections.Generic;

public enum ParameterType
{
    NoArg,
    StringArg,
    NumArg,
}

public enum ArgumentType
{
    NoArg,
    Optional,
    Required
}

public class ParameterDefinition
{
    private ParameterType fType;
    private ArgumentType fArgType;
    private string fId;
    /// <summary>
    /// Starts true, so the null-id file definition stays positional and file arguments land in
    /// PositionalArguments.
    /// </summary>
    private bool fPositional = true;
    /// <summary>
    /// Until SetRange is called, any integer passes, an omitted number yields 0, and error messages
    /// show the int.MinValue to int.MaxValue bounds.
    /// </summary>
    private bool fRangeChecking = false;
    private int fDefInt = 0;
    private int fMinInt = int.MinValue;
    private int fMaxInt = int.MaxValue;

    public ParameterDefinition(string aId, ParameterType aParType = ParameterType.NoArg,
        ArgumentType aArgType = ArgumentType.NoArg)
    {
        // Lower-casing lets Match find the id with par.ToLower(); a null id stays null and is kept
        // only by the file definition.
        fId = aId?.ToLower();
        fType = aParType;
        fArgType = aArgType;
        // A no-argument parameter never takes a value, whatever aArgType says.
        if (fType == ParameterType.NoArg) fArgType = ArgumentType.NoArg;
    }

    /// <summary>
    /// Turns on range checking; aDefault is returned as-is for an omitted number and is not itself
    /// checked against aMin and aMax.
    /// </summary>
    public void SetRange(int aDefault, int aMin, int aMax)
    {
        fDefInt = aDefault;
        fMinInt = aMin;
        fMaxInt = aMax;
        fRangeChecking = true;
    }

    public string Id => fId;

    public ParameterType Type => fType;

    public ArgumentType ArgType => fArgType;

    public bool Positional
    {
        get => fPositional;
        set => fPositional = value;
    }

    public bool RangeChecking
    {
        get => fRangeChecking;
        set => fRangeChecking = value;
    }

    public int DefInt => fDefInt;

    public int MinInt => fMinInt;

    public int MaxInt => fMaxInt;
}

public class MatchResponse
{
    private ProgramArgument fArgument;
    private string fError;

    public MatchResponse(ProgramArgument aArgument, string aError = null)
    {
        fArgument = aArgument;
        fError = aError;
    }

    public ProgramArgument Argument
    {
        get => fArgument;
        set => fArgument = value;
    }

    public string Error
    {
        get => fError;
        set => fError = value;
    }
}

public class ParameterDefinitions
{
    private Dictionary<string, ParameterDefinition> fParameters;
    private ParameterDefinition fFileParameter;

    public ParameterDefinitions()
    {
        fParameters = new();
        fFileParameter = new(null);
    }

    public ParameterDefinition AddParameter(ParameterDefinition aParameter)
    {
        if (aParameter != null)
        {
            string id = aParameter.Id;
            // A later definition with the same id replaces the earlier one; a null id would make
            // the Dictionary indexer throw.
            fParameters[id] = aParameter;
        }

        return aParameter;
    }

    public void AddParameters(IEnumerable<ParameterDefinition> aParameters)
    {
        if (aParameters != null)
        {
            foreach (ParameterDefinition param in aParameters)
            {
                AddParameter(param);
            }
        }
    }

    public void AddNoArgParameters(IEnumerable<string> aIds, bool aPositional = false)
    {
        if (aIds != null)
        {
            foreach (string id in aIds)
            {
                // These default to non-positional, so their matches go to GeneralArguments.
                AddParameter(new(id) { Positional = aPositional });
            }
        }
    }

    public Dictionary<string, ParameterDefinition> Parameters => fParameters;

    // An argument starting with "-", "--" or "/" is a parameter, anything else a file.
    public MatchResponse Match(string aArg)
    {
        // "--" is tested before "-" so "--v" yields "v", not "-v"; "/v" also yields "v".
        string par = aArg.StartsWith("--") ? aArg.Substring(2) : aArg.StartsWith("-") || aArg.StartsWith("/") ? aArg.Substring(1) : null;
        if (par == null)
        {
            return new(new(fFileParameter, aArg));
        }
        // Only no-argument definitions match exactly, so "-A" matches id "a"; a no-argument id
        // never prefix-matches, so "-ab" is unknown.
        if (fParameters.TryGetValue(par.ToLower(), out ParameterDefinition exact) && exact.Type == ParameterType.NoArg)
        {
            return new(new(exact));
        }
        // When one id starts another (say "o" and "out"), the order of Values decides which one
        // wins.
        foreach (ParameterDefinition def in fParameters.Values)
        {
            if (def.Type == ParameterType.NoArg || !par.StartsWith(def.Id, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string rest = par.Substring(def.Id.Length);
            // With a StringArg id "o", "-ofile.txt" gives "file.txt" in its original case, and a
            // bare "-o" gives an empty string.
            if (def.Type == ParameterType.StringArg)
            {
                return new(new(def, rest));
            }
            if (rest == "")
            {
                return new(new(def, def.DefInt));
            }
            // After SetRange(2, 1, 5) on id "n", "-n3" gives 3, "-n7" and "-nx" give this error,
            // and a bare "-n" gives 2 from the branch above.
            if (!int.TryParse(rest, out int n) || (def.RangeChecking && (n < def.MinInt || n > def.MaxInt)))
            {
                return new(null, $"Invalid argument of parameter {aArg}: expected an integer from {def.MinInt} to {def.MaxInt}");
            }
            return new(new(def, n));
        }
        return new(null, $"Unknown parameter: {aArg}");
    }
}

public class ProgramArgument
{
    private ParameterDefinition fParameter;
    private string fStringValue;
    /// <summary>
    /// Nullable, so arguments built without a number keep null here.
    /// </summary>
    private int? fIntegerValue;

    public ProgramArgument(ParameterDefinition aParameter)
    {
        fParameter = aParameter;
    }

    public ProgramArgument(ParameterDefinition aParameter, string aStr) : this(aParameter)
    {
        fStringValue = aStr;
    }

    public ProgramArgument(ParameterDefinition aParameter, int aInt) : this(aParameter)
    {
        fIntegerValue = aInt;
    }

    public ParameterDefinition Parameter => fParameter;

    /// <summary>
    /// Null marks a file argument.
    /// </summary>
    public string Id => fParameter?.Id;

    public string StringValue => fStringValue;

    public int? IntegerValue => fIntegerValue;
}

public class ProgramArguments
{
    private List<ProgramArgument> fArguments;
    private List<string> fFiles;
    private List<ProgramArgument> fPositionalArguments;
    private List<ProgramArgument> fGeneralArguments;
    private List<string> fErrors;

    public ProgramArguments()
    {
    }

    public List<ProgramArgument> Arguments => fArguments;

    public List<string> Files => fFiles;

    public List<ProgramArgument> PositionalArguments => fPositionalArguments;

    public List<ProgramArgument> GeneralArguments => fGeneralArguments;

    // Returns the errors, null when there are none.
    public List<string> Parse(string[] aArgs, ParameterDefinitions aDefinitions)
    {
        // Every list is rebuilt on each call, dropping earlier results; before the first Parse all
        // properties are null.
        fArguments = new();
        fFiles = new();
        fPositionalArguments = new();
        fGeneralArguments = new();
        fErrors = new();
        foreach (string arg in aArgs)
        {
            MatchResponse response = aDefinitions.Match(arg);
            if (response.Error != null)
            {
                fErrors.Add(response.Error);
                // A bad argument is skipped and parsing goes on, so every error is reported
                // together.
                continue;
            }
            ProgramArgument argument = response.Argument;
            fArguments.Add(argument);
            // A file argument is also kept in Arguments and in the positional list.
            if (argument.Id == null)
            {
                fFiles.Add(argument.StringValue);
            }
            (argument.Parameter.Positional ? fPositionalArguments : fGeneralArguments).Add(argument);
        }
        return fErrors.Count > 0 ? fErrors : null;
    }
}
