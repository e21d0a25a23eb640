/*
 * Writes a model and its alternatives to JSON and reads alternatives back. SaveToJsonFile can emit
 * a "model" array of attributes with their references and scale names, and an "alternatives"
 * array. In that array the attributes form either a flat list, filtered by basic and aggregate
 * flags, or a tree that starts at the level-0 roots and nests "inputs". DexiJsonReader accepts
 * both shapes by descending into any inputs list. It matches each entry to a model attribute by
 * id, then path, then name, and stores values only for basic attributes, leaving other slots null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DexiLibrary
{
  // Json output
  public partial class DexiModel
  {
    public void SaveToJsonFile(string aFileName, DexiJsonSettings aSettings)
    {
      using FileStream stream = File.Create(aFileName);
      using Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = aSettings.JsonIndent, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
      // AlternativeElements is a flag set choosing which reference and value members each
      // attribute object carries; unset means none.
      int elements = aSettings.AlternativeElements.GetValueOrDefault();
      writer.WriteStartObject();
      if (aSettings.IncludeModel)
      {
        writer.WriteStartArray("model");
        foreach (DexiAttribute att in Attributes)
        {
          writer.WriteStartObject();
          WriteReferences(writer, att, elements);
          writer.WriteStartArray("scale");
          att.Scale.ForEach(writer.WriteStringValue);
          writer.WriteEndArray();
          writer.WriteEndObject();
        }
        writer.WriteEndArray();
      }
      if (aSettings.IncludeAlternatives)
      {
        // In recursive form only level-0 attributes are listed and everything below them is
        // nested, so the basic and aggregate type flags apply only in flat form.
        bool recursive = aSettings.StructureFormat == DexiJsonStructureFormat.Recursive;
        int types = aSettings.AttributeTypes.GetValueOrDefault();
        writer.WriteStartArray("alternatives");
        for (int k = 0; k < AltCount; k++)
        {
          writer.WriteStartObject();
          writer.WriteString("name", Alternatives[k].Name);
          writer.WriteStartArray("attributes");
          foreach (DexiAttribute att in Attributes.Where(a => recursive ? a.Level == 0 :
            DexiUtils.Utils.HasFlag(types, (int)(a.IsBasic ? DexiJsonAttIdentifier.Basic : DexiJsonAttIdentifier.Aggregate))))
          {
            WriteAttribute(writer, att, k, aSettings, recursive);
          }
          writer.WriteEndArray();
          writer.WriteEndObject();
        }
        writer.WriteEndArray();
      }
      writer.WriteEndObject();
    }

    /// <summary>
    /// Writes "name", "id" and "path" in that fixed order, each only when its flag is set in
    /// aElements.
    /// </summary>
    private static void WriteReferences(Utf8JsonWriter aWriter, DexiAttribute aAtt, int aElements)
    {
      foreach ((DexiJsonAttributeElement element, string name, AttributeIdentification attId) in new[] {
        (DexiJsonAttributeElement.Name, "name", AttributeIdentification.Name),
        (DexiJsonAttributeElement.Id, "id", AttributeIdentification.Id),
        (DexiJsonAttributeElement.Path, "path", AttributeIdentification.Path) })
      {
        if (DexiUtils.Utils.HasFlag(aElements, (int)element))
        {
          aWriter.WriteString(name, aAtt.Reference(attId));
        }
      }
    }

    private void WriteAttribute(Utf8JsonWriter aWriter, DexiAttribute aAtt, int aAlt, DexiJsonSettings aSettings, bool aRecursive)
    {
      int elements = aSettings.AlternativeElements.GetValueOrDefault();
      // The value may be null; both value members then become empty strings.
      DexiValue value = Alternatives[aAlt].Values[aAtt.Index];
      aWriter.WriteStartObject();
      WriteReferences(aWriter, aAtt, elements);
      if (aSettings.UseDexiStringValues || DexiUtils.Utils.HasFlag(elements, (int)DexiJsonAttributeElement.Value))
      {
        // "value" uses the DEXi string form, one digit per member with positive membership:
        // memberships {0, 1, 1} give "12".
        aWriter.WriteString("value", value?.ToText(aAtt, ValueStringType.Base0, true, -1, CultureInfo.InvariantCulture) ?? "");
      }
      if (DexiUtils.Utils.HasFlag(elements, (int)DexiJsonAttributeElement.NumValue))
      {
        // "numvalue" uses the configured ValueFormat and adds membership suffixes when the value
        // is not crisp.
        aWriter.WriteString("numvalue", value?.ToText(aAtt, aSettings.ValueFormat, false, -1, CultureInfo.InvariantCulture) ?? "");
      }
      // An offset is written only when OffAlternatives exists and this attribute's slot holds a
      // number.
      if (DexiUtils.Utils.HasFlag(elements, (int)DexiJsonAttributeElement.Offset) && OffAlternatives?[aAlt].Offsets[aAtt.Index] is double offset)
      {
        aWriter.WriteNumber("offset", offset);
      }
      if (aRecursive && !aAtt.IsBasic)
      {
        aWriter.WriteStartArray("inputs");
        aAtt.Inputs.ForEach(a => WriteAttribute(aWriter, a, aAlt, aSettings, true));
        aWriter.WriteEndArray();
      }
      aWriter.WriteEndObject();
    }
  }

  // *** DexiJsonReaderResponse ***
  public class DexiJsonReaderResponse
  {
    /// <summary>
    /// Warnings do not affect Success; only errors do.
    /// </summary>
    public bool Success => Errors.Count == 0;

    public List<string> Warnings { get; } = new();

    public List<string> Errors { get; } = new();

    public DexiAlternatives Alternatives { get; } = new();
  }

  // *** DexiJsonReader ***
  // Reads alternatives written by DexiModel.SaveToJsonFile, flat or recursive.
  public class DexiJsonReader
  {
    /// <summary>
    /// JSON, invalid-operation and DEXi parse failures become a single error message. Alternatives
    /// read before the failure stay in the response.
    /// </summary>
    public DexiJsonReaderResponse LoadAlternativesFromFile(string aFileName, DexiModel aModel)
    {
      DexiJsonReaderResponse response = new();
      try
      {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(aFileName));
        // The root must be an object that has an "alternatives" array; anything else yields one
        // error and an empty response.
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("alternatives", out JsonElement alts) || alts.ValueKind != JsonValueKind.Array)
        {
          response.Errors.Add($"No alternatives list in {aFileName}");
          return response;
        }
        foreach (JsonElement alt in alts.EnumerateArray())
        {
          string name = Text(alt, "name") ?? "";
          // One slot per model attribute, indexed by DexiAttribute.Index. A missing entry stays
          // null, which counts as no value.
          DexiValue[] values = new DexiValue[aModel.Attributes.Count];
          ReadAttributes(alt, "attributes", name, values, aModel, response);
          response.Alternatives.Alternatives.Add(new DexiAlternative(name, values));
        }
      }
      catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is EDexiError)
      {
        response.Errors.Add($"{aFileName}: {e.Message}");
      }
      return response;
    }

    /// <summary>
    /// Returns null for a missing or null member and the unquoted text for a string. Any other kind
    /// gives its raw JSON, so 2 yields "2".
    /// </summary>
    private static string Text(JsonElement aObject, string aName) =>
      !aObject.TryGetProperty(aName, out JsonElement e) || e.ValueKind == JsonValueKind.Null ? null :
      e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();

    private static void ReadAttributes(JsonElement aParent, string aList, string aAlt, DexiValue[] aValues, DexiModel aModel, DexiJsonReaderResponse aResponse)
    {
      // A missing list ends the descent. A list that is not an array throws
      // InvalidOperationException from EnumerateArray, which the caller catches.
      if (!aParent.TryGetProperty(aList, out JsonElement list))
      {
        return;
      }
      foreach (JsonElement item in list.EnumerateArray())
      {
        DexiAttribute att = aModel.FindAttribute(Text(item, "id"), AttributeIdentification.Id) ??
          aModel.FindAttribute(Text(item, "path"), AttributeIdentification.Path) ?? aModel.FindAttribute(Text(item, "name"), AttributeIdentification.Name);
        if (att == null)
        {
          // An unknown attribute only adds a warning, and its "inputs" are still read.
          aResponse.Warnings.Add($"Unknown attribute {Text(item, "id") ?? Text(item, "path") ?? Text(item, "name")} in alternative {aAlt}");
        }
        else if (att.IsBasic)
        {
          // "value" in the DEXi string form takes precedence. Otherwise "numvalue" is parsed in
          // the model's ValueType, not in the JSON settings' format.
          aValues[att.Index] = Text(item, "value") is string value
            ? DexiValue.Parse(value, att, ValueStringType.Base0, true, CultureInfo.InvariantCulture)
            : DexiValue.Parse(Text(item, "numvalue"), att, aModel.Settings.ValueType, false, CultureInfo.InvariantCulture);
        }
        ReadAttributes(item, "inputs", aAlt, aValues, aModel, aResponse);
      }
    }
  }
}
