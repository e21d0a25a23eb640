/*
 * Holds a DEXi model read from its XML file: the attribute tree flattened in pre-order, the
 * alternatives with one value per attribute, and the settings. LoadFromFile builds the attributes
 * recursively and links basic attributes to aggregates that have the same name and scale. It then
 * parses each alternative's option strings attribute by attribute and reads the settings. Evaluate
 * fills aggregate values bottom-up for each alternative, following links and expanding empty or
 * undefined inputs as the settings say, and calls DexiAttribute.Aggregate to apply the rule table.
 * DexiValue converts memberships to and from the text forms used by files and JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace DexiLibrary
{
  // *** EDexiError ***
  public class EDexiError : Exception
  {
    public EDexiError()
    {
    }

    public EDexiError(string message)
      : base(message)
    {
    }

    public EDexiError(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public EDexiError(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }

  // *** DexiAttribute ***
  public class DexiAttribute
  {
    public string Name, Id, Path;
    public int Index, Level;
    public List<string> Scale = new();
    public List<DexiAttribute> Inputs = new();
    public DexiAttribute Link;
    /// <summary>
    /// Low[r]..High[r] is the range of scale indices that rule r gives. Both arrays are empty when
    /// there is no FUNCTION element.
    /// </summary>
    public int[] Low, High;

    public bool IsBasic => Inputs.Count == 0;

    public string Reference(AttributeIdentification aAttId) =>
      aAttId == AttributeIdentification.Id ? Id : aAttId == AttributeIdentification.Path ? Path : Name;

    // the rules' values as memberships over the scale, inputs combined by product (Prob) or min
    public double[] Aggregate(double[][] aInputs, EvaluationType aType)
    {
      double[] result = new double[Scale.Count];
      int[] comb = new int[Inputs.Count];
      // comb counts through input value combinations like an odometer, last input fastest, so rule
      // r matches the r-th combination. With inputs of 3 and 2 values the order is (0,0), (0,1),
      // (1,0), (1,1), (2,0), (2,1).
      for (int r = 0; r < Low.Length; r++)
      {
        double w = 1;
        for (int j = 0; j < comb.Length; j++)
        {
          double m = aInputs[j][comb[j]];
          // The rule's weight is the product of input memberships for Prob and their minimum
          // otherwise.
          w = aType == EvaluationType.Prob ? w * m : Math.Min(w, m);
        }
        // Prob shares the weight equally over the rule's range: w 0.6 with Low 1 and High 2 adds
        // 0.3 to values 1 and 2. Other types keep the maximum. Zero weights are skipped.
        for (int v = Low[r]; w > 0 && v <= High[r]; v++)
        {
          result[v] = aType == EvaluationType.Prob ? result[v] + w / (High[r] - Low[r] + 1) : Math.Max(result[v], w);
        }
        // Advances the odometer: when a position reaches its input's scale size it wraps to 0 and
        // carries to the position on its left.
        for (int j = comb.Length - 1; j >= 0 && ++comb[j] == Inputs[j].Scale.Count; j--)
        {
          comb[j] = 0;
        }
      }
      double max = result.Max();
      for (int v = 0; v < result.Length; v++)
      {
        // FuzzyNorm scales the largest membership to 1: [0.2, 0.5] becomes [0.4, 1.0].
        double m = aType == EvaluationType.FuzzyNorm && max > 0 ? result[v] / max : result[v];
        // Rounding noise is snapped, so values within 1e-9 of 1 become 1 and values within 1e-12
        // of 0 become 0, and IsSet and Single can still recognise crisp results.
        result[v] = Math.Abs(m - 1) < 1e-9 ? 1 : Math.Abs(m) < 1e-12 ? 0 : m;
      }
      return result;
    }
  }

  // *** DexiValue ***
  // Memberships over an attribute's scale; Undefined is "*", a null DexiValue is no value.
  public class DexiValue
  {
    /// <summary>
    /// A sentinel that code compares by reference; its Mem is null.
    /// </summary>
    public static readonly DexiValue Undefined = new DexiValue(null);
    public readonly double[] Mem;

    public DexiValue(double[] aMem)
    {
      Mem = aMem;
    }

    public static DexiValue Full(DexiAttribute aAtt) => new DexiValue(Enumerable.Repeat(1.0, aAtt.Scale.Count).ToArray());

    /// <summary>
    /// True when every membership is exactly 0 or 1, that is, a crisp set of scale values.
    /// </summary>
    public bool IsSet => Mem.All(m => m == 0 || m == 1);

    // the index of the only member, else -1
    public int Single => this != Undefined && IsSet && Mem.Count(m => m == 1) == 1 ? Array.IndexOf(Mem, 1.0) : -1;

    /// <summary>
    /// Only members with positive membership are listed. The strings form writes one digit per
    /// member, so {1, 0, 1} gives "02". The other forms join items with ';' as the index (Base0),
    /// the index plus 1 (Base1) or the scale name (Text). When any membership is fractional, every
    /// item gets '/' and its formatted membership.
    /// </summary>
    public string ToText(DexiAttribute aAtt, ValueStringType aType, bool aStrings, int aMemDecimals, IFormatProvider aFormat)
    {
      if (this == Undefined)
      {
        return "*";
      }
      IEnumerable<int> members = Enumerable.Range(0, Mem.Length).Where(i => Mem[i] > 0);
      if (aStrings)
      {
        return string.Concat(members.Select(i => (char)('0' + i)));
      }
      return string.Join(";", members.Select(i =>
        (aType == ValueStringType.Text ? aAtt.Scale[i] : DexiUtils.Utils.IntToStr(aType == ValueStringType.Base1 ? i + 1 : i)) +
        (IsSet ? "" : "/" + DexiUtils.Utils.FltToStr(Mem[i], aMemDecimals, aFormat))));
    }

    /// <summary>
    /// A null or blank text means no value, and "*" means Undefined. Otherwise ';'-separated items
    /// each set their indices to the optional "/m" membership, which defaults to 1: "1/0.3;2" in
    /// Base0 gives mem[1] = 0.3 and mem[2] = 1. More than one '/' or an unreadable membership
    /// throws.
    /// </summary>
    public static DexiValue Parse(string aText, DexiAttribute aAtt, ValueStringType aType, bool aStrings, IFormatProvider aFormat)
    {
      string text = aText?.Trim();
      if (string.IsNullOrEmpty(text))
      {
        return null;
      }
      if (text == "*")
      {
        return Undefined;
      }
      double[] mem = new double[aAtt.Scale.Count];
      foreach (string item in text.Split(';'))
      {
        string[] parts = item.Split('/');
        double m = 1;
        if (parts.Length > 2 || (parts.Length == 2 && !double.TryParse(parts[1], NumberStyles.Float, aFormat, out m)))
        {
          throw new EDexiError($"Invalid value \"{aText}\" of attribute {aAtt.Name}");
        }
        foreach (int i in Indices(parts[0].Trim(), aText, aAtt, aType, aStrings))
        {
          mem[i] = m;
        }
      }
      return new DexiValue(mem);
    }

    // value names come first in the Text format, numbers (or DEXi string characters) first in the others
    private static IEnumerable<int> Indices(string aItem, string aText, DexiAttribute aAtt, ValueStringType aType, bool aStrings)
    {
      // Scale names match without regard to case.
      int name = aAtt.Scale.FindIndex(s => string.Equals(s, aItem, StringComparison.OrdinalIgnoreCase));
      if (aType == ValueStringType.Text && !aStrings && name >= 0)
      {
        return new[] { name };
      }
      // Digit strings are accepted only when every character is a valid index for this scale.
      if (aStrings && aItem.Length > 0 && aItem.All(c => c >= '0' && c - '0' < aAtt.Scale.Count))
      {
        return aItem.Select(c => c - '0');
      }
      // Base1 subtracts 1, so "3" selects index 2. Numbers outside the scale fall through.
      if (!aStrings && int.TryParse(aItem, out int n) && n - (aType == ValueStringType.Base1 ? 1 : 0) is int i && i >= 0 && i < aAtt.Scale.Count)
      {
        return new[] { i };
      }
      // Outside the Text format a scale name is still accepted as a last resort; otherwise the
      // value is rejected.
      return name >= 0 ? new[] { name } : throw new EDexiError($"Invalid value \"{aText}\" of attribute {aAtt.Name}");
    }
  }

  // *** DexiAlternative ***
  public class DexiAlternative
  {
    public string Name;
    public DexiValue[] Values;

    public DexiAlternative(string aName, DexiValue[] aValues)
    {
      Name = aName;
      Values = aValues;
    }
  }

  // *** DexiAlternatives ***
  public class DexiAlternatives
  {
    public List<DexiAlternative> Alternatives { get; protected set; } = new();

    public int AltCount => Alternatives.Count;
  }

  // *** DexiModelStatistics ***
  public class DexiModelStatistics
  {
    public int Attributes, BasicAttributes, AggregateAttributes, LinkedAttributes, Alternatives;
  }

  // *** DexiModel ***
  public partial class DexiModel : DexiAlternatives
  {
    /// <summary>
    /// Fallback evaluation type when the settings' type is Undefined. It starts as Set and is
    /// overridden by the file's EVALUATIONTYPE if that parses.
    /// </summary>
    private EvaluationType fFileEvalType = EvaluationType.Set;

    public List<DexiAttribute> Attributes { get; } = new();

    public DexiSettings Settings { get; set; } = new();

    public void LoadFromFile(string aFileName)
    {
      XElement root = XDocument.Load(aFileName).Root;
      // One array of option strings per attribute, in index order, because LoadAttribute adds both
      // in the same pre-order.
      List<string[]> options = new();
      foreach (XElement att in root.Elements("ATTRIBUTE"))
      {
        LoadAttribute(att, null, options);
      }
      foreach (DexiAttribute att in Attributes.Where(a => a.IsBasic))
      {
        // Each basic attribute is linked to the first aggregate with the same name and the same
        // scale, so Evaluate copies that aggregate's value into it.
        att.Link = Attributes.FirstOrDefault(a => !a.IsBasic && a.Name == att.Name && a.Scale.SequenceEqual(att.Scale));
      }
      // Alternative k is named by the k-th root OPTION element and takes each attribute's k-th
      // option string. A missing string parses to null.
      Alternatives = root.Elements("OPTION").Select((e, k) => new DexiAlternative(e.Value, Attributes.Select(a =>
        DexiValue.Parse(options[a.Index].ElementAtOrDefault(k), a, ValueStringType.Base0, true, CultureInfo.InvariantCulture)).ToArray())).ToList();
      LoadSettings(root.Element("SETTINGS"));
    }

    private DexiAttribute LoadAttribute(XElement aElement, DexiAttribute aParent, List<string[]> aOptions)
    {
      // Index is the count before adding, so the indices follow pre-order and a parent's index is
      // always lower than its inputs'.
      DexiAttribute att = new() { Name = (string)aElement.Element("NAME") ?? "", Index = Attributes.Count, Level = aParent == null ? 0 : aParent.Level + 1 };
      att.Path = aParent == null ? att.Name : aParent.Path + "/" + att.Name;
      // Characters other than letters, digits and '_' become '_', so "A b" gives "A_b". A repeated
      // id gets suffix 2, 3 and so on: a second "Price" becomes "Price2".
      string id = string.Concat(att.Name.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_'));
      att.Id = id;
      for (int n = 2; Attributes.Any(a => a.Id == att.Id); n++)
      {
        att.Id = id + DexiUtils.Utils.IntToStr(n);
      }
      att.Scale = aElement.Element("SCALE")?.Elements("SCALEVALUE").Select(v => (string)v.Element("NAME") ?? "").ToList() ?? new();
      Attributes.Add(att);
      aOptions.Add(aElement.Elements("OPTION").Select(e => e.Value).ToArray());
      foreach (XElement input in aElement.Elements("ATTRIBUTE"))
      {
        att.Inputs.Add(LoadAttribute(input, att, aOptions));
      }
      // Each LOW character is one rule's lowest value index. HIGH defaults to LOW, making every
      // rule single-valued.
      string low = (string)aElement.Element("FUNCTION")?.Element("LOW") ?? "";
      string high = (string)aElement.Element("FUNCTION")?.Element("HIGH") ?? low;
      att.Low = low.Select(c => c - '0').ToArray();
      att.High = high.Select(c => c - '0').ToArray();
      return att;
    }

    private void LoadSettings(XElement aElement)
    {
      // With a missing SETTINGS element every getter returns null, so each setting takes its
      // default below.
      string Get(string aName) => (string)aElement?.Element(aName);
      // A flag that is present but is not "True" counts as false.
      bool Flag(string aName, bool aDefault) => Get(aName) is string s ? s.Equals("True", StringComparison.OrdinalIgnoreCase) : aDefault;
      // Missing or unreadable numbers become -1.
      int Int(string aName) => int.TryParse(Get(aName), out int n) ? n : -1;
      // Any "As" text is removed before a case-insensitive parse. An unparsed type leaves
      // fFileEvalType as it was.
      if (Enum.TryParse(Get("EVALUATIONTYPE")?.Replace("As", ""), true, out EvaluationType type))
      {
        fFileEvalType = type;
      }
      Settings.EvalType = fFileEvalType;
      Settings.ExpandUndef = Flag("EXPANDUNDEF", true);
      Settings.ExpandEmpty = Flag("EXPANDEMPTY", false);
      Settings.AltDataAll = Flag("OPTDATAALL", true);
      Settings.AltTranspose = Flag("OPTTRANSPOSE", false);
      Settings.AltLevels = Flag("OPTLEVELS", false);
      Settings.CsvInvariant = Flag("CSVINVARIANT", true);
      Settings.UseDexiStringValues = Flag("DEXISTRINGS", false);
      Settings.AttId = Enum.TryParse(Get("ATTID"), true, out AttributeIdentification attId) ? attId : AttributeIdentification.Name;
      Settings.FltDecimals = Int("FLTDEC");
      Settings.MemDecimals = Int("MEMDEC");
      XElement json = aElement?.Element("JSON");
      if (json != null)
      {
        // A JSON element replaces the JSON settings with fresh defaults. Structure becomes Flat
        // unless it parses otherwise, and indenting stays on unless INDENT is "False".
        Settings.JsonSettings = new DexiJsonSettings();
        Settings.JsonSettings.SetDefaults();
        Settings.JsonSettings.StructureFormat = Enum.TryParse((string)json.Element("STRUCTURE"), true, out DexiJsonStructureFormat format) ? format : DexiJsonStructureFormat.Flat;
        Settings.JsonSettings.JsonIndent = !"False".Equals((string)json.Element("INDENT"), StringComparison.OrdinalIgnoreCase);
      }
    }

    /// <summary>
    /// A null reference finds nothing. With duplicate references, the first attribute in pre-order
    /// wins.
    /// </summary>
    public DexiAttribute FindAttribute(string aRef, AttributeIdentification aAttId) =>
      aRef == null ? null : Attributes.FirstOrDefault(a => a.Reference(aAttId) == aRef);

    /// <summary>
    /// Linked basic attributes are counted apart from the other basic attributes.
    /// </summary>
    public DexiModelStatistics Statistics() => new DexiModelStatistics
    {
      Attributes = Attributes.Count,
      BasicAttributes = Attributes.Count(a => a.IsBasic && a.Link == null),
      AggregateAttributes = Attributes.Count(a => !a.IsBasic),
      LinkedAttributes = Attributes.Count(a => a.Link != null),
      Alternatives = AltCount
    };

    public void DeleteAlternative(int aIndex)
    {
      Alternatives.RemoveAt(aIndex);
    }

    // aReplace: an alternative replaces the model's same-named one instead of being added beside it
    public void AddAlternatives(DexiAlternatives aAlternatives, bool aReplace, bool aEvaluate)
    {
      foreach (DexiAlternative alt in aAlternatives.Alternatives)
      {
        // Only the first model alternative with the same name is replaced. Two incoming
        // alternatives with the same name both replace that slot, so the last one wins.
        int k = aReplace ? Alternatives.FindIndex(a => a.Name == alt.Name) : -1;
        if (k >= 0)
        {
          Alternatives[k] = alt;
        }
        else
        {
          Alternatives.Add(alt);
        }
      }
      if (aEvaluate)
      {
        Evaluate(EvaluationType.Undefined);
      }
    }

    public void Evaluate(EvaluationType aType)
    {
      if (aType == EvaluationType.Undefined)
      {
        // Undefined resolves to the settings' type, and to the file's type when the settings' type
        // is also Undefined.
        aType = Settings.EvalType == EvaluationType.Undefined ? fFileEvalType : Settings.EvalType;
      }
      foreach (DexiAlternative alt in Alternatives)
      {
        // Each alternative gets fresh done flags, so attributes shared through links are computed
        // once per alternative.
        bool[] done = new bool[Attributes.Count];
        foreach (DexiAttribute att in Attributes)
        {
          EvaluateAttribute(alt, att, aType, done);
        }
      }
    }

    private DexiValue EvaluateAttribute(DexiAlternative aAlt, DexiAttribute aAtt, EvaluationType aType, bool[] aDone)
    {
      // Marking an attribute done before it recurses means each attribute is computed at most
      // once; later requests return the stored value.
      if (aDone[aAtt.Index])
      {
        return aAlt.Values[aAtt.Index];
      }
      aDone[aAtt.Index] = true;
      if (aAtt.Link != null)
      {
        // A linked basic attribute takes the aggregate's computed value, which overwrites its own
        // stored value.
        return aAlt.Values[aAtt.Index] = EvaluateAttribute(aAlt, aAtt.Link, aType, aDone);
      }
      if (aAtt.IsBasic)
      {
        return aAlt.Values[aAtt.Index];
      }
      DexiValue[] inputs = aAtt.Inputs.Select(a => Expand(EvaluateAttribute(aAlt, a, aType, aDone), a)).ToArray();
      // A null input makes the result null even when other inputs are Undefined. Otherwise any
      // Undefined input makes it Undefined.
      if (inputs.Contains(null) || inputs.Contains(DexiValue.Undefined))
      {
        return aAlt.Values[aAtt.Index] = inputs.Contains(null) ? null : DexiValue.Undefined;
      }
      // Prob scales memberships to sum 1, so {1, 1} gives {0.5, 0.5}. Set turns any positive
      // membership into 1. The fuzzy types pass memberships unchanged.
      double[][] mems = inputs.Select(v =>
        aType == EvaluationType.Prob ? v.Mem.Select(m => m / v.Mem.Sum()).ToArray() :
        aType == EvaluationType.Set ? v.Mem.Select(m => m > 0 ? 1.0 : 0.0).ToArray() : v.Mem).ToArray();
      return aAlt.Values[aAtt.Index] = new DexiValue(aAtt.Aggregate(mems, aType));
    }

    /// <summary>
    /// A null input becomes the full scale when ExpandEmpty is set, and Undefined does when
    /// ExpandUndef is set. Otherwise the value passes through unchanged.
    /// </summary>
    private DexiValue Expand(DexiValue aValue, DexiAttribute aAtt) =>
      (aValue == null && Settings.ExpandEmpty) || (aValue == DexiValue.Undefined && Settings.ExpandUndef) ? DexiValue.Full(aAtt) : aValue;
  }
}
