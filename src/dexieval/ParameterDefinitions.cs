namespace DEXiEval;

using System.Collections;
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
    private bool fPositional = true;
    private bool fRangeChecking = false;
    private int fDefInt = 0;
    private int fMinInt = int.MinValue;
    private int fMaxInt = int.MaxValue;

    public ParameterDefinition(string aId, ParameterType aParType = ParameterType.NoArg,
        ArgumentType aArgType = ArgumentType.NoArg)
    {
        fId = aId?.ToLower();
        fType = aParType;
        fArgType = aArgType;
        if (fType == ParameterType.NoArg) fArgType = ArgumentType.NoArg;
    }

    public void SetRange(int aDefault, int aMin, int aMax)
    {
        fDefInt = aDefault;
        fMinInt = aMin;
        fMaxInt = aMax;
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
                AddParameter(new(id) { Positional = aPositional });
            }
        }
    }

    public Dictionary<string, ParameterDefinition> Parameters => fParameters;
}

public class ProgramArgument
{
    private ParameterDefinition fParameter;
    private string fStringValue;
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
}
