/*
 * Defines the evaluation error exception on top of EDexiError; each constructor passes its
 * arguments unchanged to the matching base constructor.
 */
using System;
using System.Runtime.Serialization;
using DexiLibrary;

namespace DEXiEval
{
  // *** EDexiEvalError ***
  public class EDexiEvalError : EDexiError
  {
    public EDexiEvalError()
    {
    }

    public EDexiEvalError(string message)
      : base(message)
    {
    }

    public EDexiEvalError(string message, System.Exception innerException)
      : base(message, innerException)
    {
    }

    /// <summary>
    /// Serialization constructor that forwards the stored state to the base.
    /// </summary>
    public EDexiEvalError(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
