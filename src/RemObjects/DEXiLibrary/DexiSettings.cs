/*
 * Holds the options that govern how alternatives are evaluated, how they are read and written as
 * tables, and how they are exported as JSON. DexiSettings carries the table and value-format
 * options and owns an optional DexiJsonSettings. Assign copies that object with a member-wise
 * clone, so after the call the two settings objects no longer share one JSON settings instance.
 * JSON element and attribute-type choices are stored as int bit masks, built by OR-ing values of
 * the flags enums.
 */
using System.Collections.Generic;
using System.Linq;

namespace DexiLibrary
{
  // Undefined: as the model's settings say
  public enum EvaluationType { Undefined, Set, Prob, Fuzzy, FuzzyNorm }

  public enum ValueStringType { Base0, Base1, Text }

  public enum AttributeIdentification { Name, Id, Path }

  [System.Flags]
  public enum DexiJsonAttributeElement { Name = 1, Id = 2, Path = 4, Value = 8, NumValue = 16, Offset = 32 }

  [System.Flags]
  public enum DexiJsonAttIdentifier { Basic = 1, Aggregate = 2 }

  public enum DexiJsonStructureFormat { Flat, Recursive }

  // *** DexiSettings ***
  public class DexiSettings
  {
    public EvaluationType EvalType { get; set; } = EvaluationType.Set;
    public bool ExpandUndef { get; set; } = true;
    public bool ExpandEmpty { get; set; } = false;
    public bool AltDataAll { get; set; } = true;
    public bool AltTranspose { get; set; } = false;
    public bool AltLevels { get; set; } = false;
    public bool CsvInvariant { get; set; } = true;
    public AttributeIdentification AttId { get; set; } = AttributeIdentification.Name;
    public ValueStringType ValueType { get; set; } = ValueStringType.Text;
    public bool UseDexiStringValues { get; set; } = false;
    /// <summary>
    /// A negative value is passed on to FltToStr, where it means as many decimals as needed rather
    /// than a fixed count.
    /// </summary>
    public int FltDecimals { get; set; } = -1;
    public int MemDecimals { get; set; } = -1;
    public DexiJsonSettings JsonSettings { get; set; }

    public void Assign(DexiSettings aSettings)
    {
      EvalType = aSettings.EvalType;
      ExpandUndef = aSettings.ExpandUndef;
      ExpandEmpty = aSettings.ExpandEmpty;
      AltDataAll = aSettings.AltDataAll;
      AltTranspose = aSettings.AltTranspose;
      AltLevels = aSettings.AltLevels;
      CsvInvariant = aSettings.CsvInvariant;
      AttId = aSettings.AttId;
      ValueType = aSettings.ValueType;
      UseDexiStringValues = aSettings.UseDexiStringValues;
      FltDecimals = aSettings.FltDecimals;
      MemDecimals = aSettings.MemDecimals;
      // A null source stays null; otherwise this object gets its own copy, so later edits to
      // either JSON settings object do not reach the other.
      JsonSettings = aSettings.JsonSettings == null ? null : aSettings.JsonSettings.Clone();
    }
  }

  // *** DexiJsonSettings ***
  public class DexiJsonSettings
  {
    public int? AlternativeElements { get; set; }
    public int? AttributeTypes { get; set; }
    public DexiJsonStructureFormat StructureFormat { get; set; }
    public bool JsonIndent { get; set; }
    public bool IncludeModel { get; set; }
    public bool IncludeAlternatives { get; set; }
    public bool UseDexiStringValues { get; set; }
    public ValueStringType ValueFormat { get; set; }

    public void SetDefaults()
    {
      // The default mask is Name (1) | NumValue (16), which is 17.
      AlternativeElements = (int)SetElements(new List<DexiJsonAttributeElement> { DexiJsonAttributeElement.Name, DexiJsonAttributeElement.NumValue });
      // Both identifier bits are set, Basic (1) | Aggregate (2), which is 3.
      AttributeTypes = (int)(DexiJsonAttIdentifier.Basic | DexiJsonAttIdentifier.Aggregate);
      StructureFormat = DexiJsonStructureFormat.Flat;
      JsonIndent = true;
      IncludeModel = false;
      IncludeAlternatives = true;
      UseDexiStringValues = false;
      ValueFormat = ValueStringType.Text;
    }

    /// <summary>
    /// The OR starts from 0, so an empty list yields 0 and duplicate entries leave the mask
    /// unchanged.
    /// </summary>
    public static DexiJsonAttributeElement SetElements(List<DexiJsonAttributeElement> aElements) =>
      aElements.Aggregate((DexiJsonAttributeElement)0, (s, e) => s | e);

    /// <summary>
    /// Every property is a value type or a nullable int, so the member-wise copy shares no state
    /// with the original.
    /// </summary>
    internal DexiJsonSettings Clone() => (DexiJsonSettings)MemberwiseClone();
  }
}
