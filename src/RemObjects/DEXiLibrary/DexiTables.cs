/*
 * Reads alternatives from tab-separated or CSV files into one value per attribute and alternative,
 * and writes the model's alternatives back out in the same layout. Loading splits the file into
 * rows of cells, drops blank rows, and transposes them if AltTranspose is set. The first row then
 * gives the alternative names, and each later row gives one attribute's values, matched by name,
 * id or path; only basic attributes receive values. SaveToModel hands the result to the model. The
 * derived table builds rows from the model, with optional level indentation and offsets, before
 * writing them. Settings must be assigned before any load or save, because Culture, Separator,
 * Load and Rows all read it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DexiLibrary
{
  // *** DexiAlternativesTable ***
  // Alternatives read from a tab or CSV table: a row per attribute and a column per alternative
  // (swapped when AltTranspose).
  public class DexiAlternativesTable : DexiAlternatives
  {
    protected DexiModel fModel;

    public DexiAlternativesTable(DexiModel aModel)
    {
      fModel = aModel;
    }

    public DexiSettings Settings { get; set; }

    public string UnmatchedAttributes { get; private set; }

    /// <summary>
    /// With CsvInvariant set, numbers use the invariant culture and cells are split by a comma.
    /// Otherwise both follow the current culture and its list separator.
    /// </summary>
    protected IFormatProvider Culture => Settings.CsvInvariant ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;

    protected string Separator => Settings.CsvInvariant ? "," : CultureInfo.CurrentCulture.TextInfo.ListSeparator;

    public void LoadFromTabFile(string aFileName, DexiModel aModel)
    {
      // Tab files always use the invariant culture, whatever CsvInvariant says.
      Load(File.ReadAllLines(aFileName).Select(l => l.Split('\t')).ToList(), aModel, CultureInfo.InvariantCulture);
    }

    public void LoadFromCSVFile(string aFileName, DexiModel aModel)
    {
      List<string[]> rows = new();
      List<string> row = new();
      StringBuilder cell = new();
      // The appended newline makes the loop flush the last line as a row, even when the file does
      // not end with one.
      string text = File.ReadAllText(aFileName) + "\n";
      bool quoted = false;
      for (int i = 0; i < text.Length; i++)
      {
        // Inside quotes, a doubled quote becomes one literal quote; ++i moves past the second
        // quote so it does not toggle the quoted state.
        if (quoted && text[i] == '"' && i + 1 < text.Length && text[i + 1] == '"')
        {
          cell.Append(text[++i]);
        }
        else if (text[i] == '"')
        {
          // A single quote only switches the quoted state and is not kept, so separators and
          // newlines between quotes become part of the cell text.
          quoted = !quoted;
        }
        else if (!quoted && string.CompareOrdinal(text, i, Separator, 0, Separator.Length) == 0)
        {
          row.Add(cell.ToString());
          cell.Clear();
          // Skips the rest of a multi-character separator; the loop's own i++ moves past its last
          // character.
          i += Separator.Length - 1;
        }
        else if (!quoted && text[i] == '\n')
        {
          // Removing a trailing '\r' lets files with CRLF line endings split the same way as files
          // with LF endings.
          row.Add(cell.ToString().TrimEnd('\r'));
          cell.Clear();
          rows.Add(row.ToArray());
          row.Clear();
        }
        else
        {
          cell.Append(text[i]);
        }
      }
      Load(rows, aModel, Culture);
    }

    private void Load(List<string[]> aRows, DexiModel aModel, IFormatProvider aCulture)
    {
      fModel = aModel;
      // Rows whose cells are all whitespace are dropped. This includes the [""] row that the
      // appended newline produces when the file already ends with one.
      aRows = aRows.Where(r => r.Any(c => c.Trim() != "")).ToList();
      if (Settings.AltTranspose)
      {
        aRows = Transpose(aRows);
      }
      // The first cell of the first row is a corner label and is skipped; each later cell names an
      // alternative, whose value array is sized to the model's attribute count and starts as all
      // nulls. Empty input gives an empty list.
      Alternatives = aRows.FirstOrDefault()?.Skip(1).Select(n => new DexiAlternative(n, new DexiValue[fModel.Attributes.Count])).ToList() ?? new();
      List<string> unmatched = new();
      foreach (string[] row in aRows.Skip(1))
      {
        string reference = row[0].Trim();
        // Removes the ". " indentation that Rows writes when AltLevels is set, so ". . Price" is
        // matched as "Price".
        while (reference.StartsWith(". "))
        {
          reference = reference.Substring(2);
        }
        DexiAttribute att = fModel.FindAttribute(reference, Settings.AttId);
        if (att == null)
        {
          // References that match no attribute are collected and then joined with ", " into
          // UnmatchedAttributes.
          unmatched.Add(reference);
        }
        else if (att.IsBasic)
        {
          // Rows for non-basic attributes are skipped. A row shorter than the alternative count
          // passes null to Parse for the missing cells.
          for (int k = 0; k < AltCount; k++)
          {
            Alternatives[k].Values[att.Index] = DexiValue.Parse(row.ElementAtOrDefault(k + 1), att, Settings.ValueType, Settings.UseDexiStringValues, aCulture);
          }
        }
      }
      UnmatchedAttributes = string.Join(", ", unmatched);
    }

    /// <summary>
    /// Rows shorter than the longest row are padded with "", so every output row has one cell per
    /// input row.
    /// </summary>
    protected static List<string[]> Transpose(List<string[]> aRows) =>
      Enumerable.Range(0, aRows.Max(r => r.Length)).Select(c => aRows.Select(r => r.ElementAtOrDefault(c) ?? "").ToArray()).ToList();

    // aAddSameNamed: the table's alternatives are added beside the model's same-named ones instead of replacing them
    public int SaveToModel(bool aAddSameNamed)
    {
      fModel.AddAlternatives(this, !aAddSameNamed, true);
      return AltCount;
    }
  }

  // *** DexiOffAlternativesTable ***
  // The model's alternatives, with their QQ offsets where the model has them, written as a table.
  public class DexiOffAlternativesTable : DexiAlternativesTable
  {
    /// <summary>
    /// Null when offsets are not wanted; CellText then writes plain values only.
    /// </summary>
    private List<DexiOffAlternative> fOffAlternatives;

    public DexiOffAlternativesTable(DexiModel aModel)
      : base(aModel)
    {
    }

    // aNoOffsets: values only, even where the model has offsets
    public int LoadFromModel(DexiModel aModel, bool aNoOffsets)
    {
      fModel = aModel;
      Alternatives = new(aModel.Alternatives);
      fOffAlternatives = aNoOffsets ? null : aModel.OffAlternatives;
      return AltCount;
    }

    private List<string[]> Rows(IFormatProvider aCulture)
    {
      // The header row mirrors what Load expects: an empty corner cell followed by the alternative
      // names.
      List<string[]> rows = new() { Alternatives.Select(a => a.Name).Prepend("").ToArray() };
      // AltDataAll includes every attribute; otherwise only basic ones are written, which are the
      // only rows Load reads values from.
      foreach (DexiAttribute att in fModel.Attributes.Where(a => Settings.AltDataAll || a.IsBasic))
      {
        // With AltLevels set, the reference is prefixed with ". " once per level; for example,
        // level 2 gives ". . Price", which Load strips again.
        string reference = string.Concat(Enumerable.Repeat(". ", Settings.AltLevels ? att.Level : 0)) + att.Reference(Settings.AttId);
        rows.Add(Enumerable.Range(0, AltCount).Select(k => CellText(k, att, aCulture)).Prepend(reference).ToArray());
      }
      return Settings.AltTranspose ? Transpose(rows) : rows;
    }

    private string CellText(int aAlt, DexiAttribute aAtt, IFormatProvider aCulture)
    {
      DexiValue value = Alternatives[aAlt].Values[aAtt.Index];
      double? offset = fOffAlternatives?[aAlt].Offsets[aAtt.Index];
      // Falls back to the plain value text when there is no offset, no value, or a negative
      // Single.
      if (offset == null || value == null || value.Single < 0)
      {
        return value?.ToText(aAtt, Settings.ValueType, Settings.UseDexiStringValues, Settings.MemDecimals, aCulture) ?? "";
      }
      // In text mode the output is the scale name followed by the signed offset, such as
      // "high+0.25". In numeric mode it is index + offset, plus 1 for Base1; for example, index 2
      // with offset 0.25 gives 3.25.
      return Settings.ValueType == ValueStringType.Text && !Settings.UseDexiStringValues
        ? aAtt.Scale[value.Single] + (offset >= 0 ? "+" : "") + DexiUtils.Utils.FltToStr(offset.Value, Settings.FltDecimals, aCulture)
        : DexiUtils.Utils.FltToStr(value.Single + offset.Value + (Settings.ValueType == ValueStringType.Base1 ? 1 : 0), Settings.FltDecimals, aCulture);
    }

    public void SaveToTabFile(string aFileName)
    {
      // Tab output always uses the invariant culture, matching LoadFromTabFile.
      File.WriteAllLines(aFileName, Rows(CultureInfo.InvariantCulture).Select(r => string.Join("\t", r)));
    }

    public void SaveToCSVFile(string aFileName)
    {
      // Cells that contain the separator or a quote are wrapped in quotes, with inner quotes
      // doubled, which is the form LoadFromCSVFile reads back.
      File.WriteAllLines(aFileName, Rows(Culture).Select(r => string.Join(Separator, r.Select(c =>
        c.Contains(Separator) || c.Contains('"') ? "\"" + c.Replace("\"", "\"\"") + "\"" : c))));
    }
  }
}
