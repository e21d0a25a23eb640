/*
 * Declares enums for file formats, off-evaluation types and operation modes.
 */
namespace DEXiEval;

public enum FileFormat
{
    Tab,
    Csv,
    Json
}

public enum OffEvaluationType
{
    None,
    QQ1,
    QQ2
}

public enum OperationMode
{
    Save,
    Dxi,
    Keep
}
