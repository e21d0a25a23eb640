using System;
using System.Collections.Generic;
using System.Linq;

namespace DexiLibrary
{
  // *** DexiOffAlternative ***
  // An alternative's QQ offsets, one per attribute in tree order; null where it has none.
  public class DexiOffAlternative
  {
    public string Name;
    public double?[] Offsets;

    public DexiOffAlternative(string aName, double?[] aOffsets)
    {
      Name = aName;
      Offsets = aOffsets;
    }
  }

  // Qualitative-quantitative evaluation
  public partial class DexiModel
  {
    public List<DexiOffAlternative> OffAlternatives { get; set; }

    public List<DexiOffAlternative> EvaluateWithOffsets(bool aQQ2)
    {
      Dictionary<(DexiAttribute, int), QQClass> classes = new();
      return Alternatives.Select(alt =>
      {
        int[] cls = new int[Attributes.Count];
        double?[] offsets = new double?[Attributes.Count];
        bool[] done = new bool[Attributes.Count];
        foreach (DexiAttribute att in Attributes)
        {
          Offset(alt, att, cls, offsets, done, aQQ2, classes);
        }
        return new DexiOffAlternative(alt.Name, offsets);
      }).ToList();
    }

    private double? Offset(DexiAlternative aAlt, DexiAttribute aAtt, int[] aClass, double?[] aOffsets, bool[] aDone, bool aQQ2, Dictionary<(DexiAttribute, int), QQClass> aClasses)
    {
      int i = aAtt.Index;
      if (aDone[i])
      {
        return aOffsets[i];
      }
      aDone[i] = true;
      if (aAtt.Link != null)
      {
        aOffsets[i] = Offset(aAlt, aAtt.Link, aClass, aOffsets, aDone, aQQ2, aClasses);
        aClass[i] = aClass[aAtt.Link.Index];
        return aOffsets[i];
      }
      if (aAtt.IsBasic)
      {
        aClass[i] = aAlt.Values[i]?.Single ?? -1;
        return aOffsets[i] = aClass[i] >= 0 ? 0 : null;
      }
      double?[] inputs = aAtt.Inputs.Select(a => Offset(aAlt, a, aClass, aOffsets, aDone, aQQ2, aClasses)).ToArray();
      if (inputs.Contains(null))
      {
        return null;
      }
      int rule = aAtt.Inputs.Aggregate(0, (r, a) => r * a.Scale.Count + aClass[a.Index]);
      if (aAtt.Low[rule] != aAtt.High[rule])
      {
        return null;
      }
      aClass[i] = aAtt.Low[rule];
      if (!aClasses.TryGetValue((aAtt, aClass[i]), out QQClass qq))
      {
        aClasses[(aAtt, aClass[i])] = qq = new QQClass(aAtt, aClass[i], aQQ2);
      }
      return aOffsets[i] = qq.Offset(rule, inputs.Select(o => o.Value).ToArray());
    }

    // *** QQClass ***
    // Positions of the rules of one class of an attribute's function: QQ1 a plane of the inputs
    // with least-squares weights, QQ2 the solution of a quadratic program. An alternative's
    // number moves from its rule's position with the inputs' offsets, and the cells of the
    // class's rules (each input +-0.5 around a rule) are scaled to [-0.5, +0.5].
    private class QQClass
    {
      private readonly DexiAttribute fAtt;
      private readonly int[] fStride;
      private readonly double[] fWeights;
      private readonly Dictionary<int, double> fPos = new();
      private readonly double fLow, fHigh;

      public QQClass(DexiAttribute aAtt, int aClass, bool aQQ2)
      {
        fAtt = aAtt;
        int n = aAtt.Inputs.Count;
        fStride = Enumerable.Range(0, n).Select(j => aAtt.Inputs.Skip(j + 1).Aggregate(1, (s, a) => s * a.Scale.Count)).ToArray();
        List<int> rules = Enumerable.Range(0, aAtt.Low.Length).Where(r => aAtt.Low[r] == aClass && aAtt.High[r] == aClass).ToList();
        if (aQQ2)
        {
          double[] pos = SolvePositions(rules);
          for (int k = 0; k < rules.Count; k++)
          {
            fPos[rules[k]] = pos[k];
          }
        }
        else
        {
          fWeights = Enumerable.Range(0, n).Select(FitWeight).ToArray();
          foreach (int r in rules)
          {
            fPos[r] = Enumerable.Range(0, n).Sum(j => fWeights[j] * Coord(r, j));
          }
        }
        fLow = rules.Min(r => fPos[r] - 0.5 * Enumerable.Range(0, n).Sum(j => Slope(r, j, -1)));
        fHigh = rules.Max(r => fPos[r] + 0.5 * Enumerable.Range(0, n).Sum(j => Slope(r, j, 1)));
      }

      private int Coord(int aRule, int aInput) => aRule / fStride[aInput] % fAtt.Inputs[aInput].Scale.Count;

      // least-squares weight of an input: on the full grid of rules the inputs are uncorrelated,
      // so each weight is its own regression slope of the rules' values
      private double FitWeight(int aInput)
      {
        int rules = fAtt.Low.Length;
        double mx = (fAtt.Inputs[aInput].Scale.Count - 1) / 2.0;
        double my = Enumerable.Range(0, rules).Average(r => (fAtt.Low[r] + fAtt.High[r]) / 2.0);
        double sxy = Enumerable.Range(0, rules).Sum(r => (Coord(r, aInput) - mx) * ((fAtt.Low[r] + fAtt.High[r]) / 2.0 - my));
        double sxx = Enumerable.Range(0, rules).Sum(r => Math.Pow(Coord(r, aInput) - mx, 2));
        return sxx > 0 ? Math.Max(0, sxy / sxx) : 0;
      }

      // the step from a rule's position towards its neighbour one input step up (aDir 1) or down (-1)
      private double Slope(int aRule, int aInput, int aDir)
      {
        if (fWeights != null)
        {
          return fWeights[aInput];
        }
        int c = Coord(aRule, aInput) + aDir;
        return c >= 0 && c < fAtt.Inputs[aInput].Scale.Count && fPos.TryGetValue(aRule + aDir * fStride[aInput], out double p)
          ? Math.Max(0, aDir * (p - fPos[aRule])) : 1;
      }

      // minimize the sum over neighbouring rules r, s (s one input step above r) of (z[s] - z[r] - 1)^2
      // with the positions of each connected group of rules summing to 0: L z = d, L the graph Laplacian,
      // one equation of each group replaced by its sum
      private double[] SolvePositions(List<int> aRules)
      {
        int n = aRules.Count;
        double[,] a = new double[n, n];
        double[] d = new double[n];
        for (int k = 0; k < n; k++)
        {
          for (int j = 0; j < fStride.Length; j++)
          {
            int s = aRules.IndexOf(aRules[k] + fStride[j]);
            if (Coord(aRules[k], j) + 1 < fAtt.Inputs[j].Scale.Count && s >= 0)
            {
              a[k, k]++;
              a[s, s]++;
              a[k, s]--;
              a[s, k]--;
              d[s]++;
              d[k]--;
            }
          }
        }
        int[] group = Enumerable.Repeat(-1, n).ToArray();
        for (int k = 0; k < n; k++)
        {
          if (group[k] >= 0)
          {
            continue;
          }
          group[k] = k;
          Stack<int> todo = new(new[] { k });
          while (todo.Count > 0)
          {
            int v = todo.Pop();
            foreach (int u in Enumerable.Range(0, n).Where(u => a[v, u] != 0 && group[u] < 0))
            {
              group[u] = k;
              todo.Push(u);
            }
          }
          for (int u = 0; u < n; u++)
          {
            a[k, u] = group[u] == k ? 1 : 0;
          }
          d[k] = 0;
        }
        return Solve(a, d);
      }

      private static double[] Solve(double[,] aMatrix, double[] aRhs)
      {
        int n = aRhs.Length;
        for (int k = 0; k < n; k++)
        {
          int p = Enumerable.Range(k, n - k).MaxBy(i => Math.Abs(aMatrix[i, k]));
          for (int j = 0; j < n; j++)
          {
            (aMatrix[k, j], aMatrix[p, j]) = (aMatrix[p, j], aMatrix[k, j]);
          }
          (aRhs[k], aRhs[p]) = (aRhs[p], aRhs[k]);
          for (int i = k + 1; i < n; i++)
          {
            double f = aMatrix[i, k] / aMatrix[k, k];
            for (int j = k; j < n; j++)
            {
              aMatrix[i, j] -= f * aMatrix[k, j];
            }
            aRhs[i] -= f * aRhs[k];
          }
        }
        double[] x = new double[n];
        for (int k = n - 1; k >= 0; k--)
        {
          x[k] = (aRhs[k] - Enumerable.Range(k + 1, n - k - 1).Sum(j => aMatrix[k, j] * x[j])) / aMatrix[k, k];
        }
        return x;
      }

      public double Offset(int aRule, double[] aInputOffsets)
      {
        double pos = fPos[aRule] + Enumerable.Range(0, aInputOffsets.Length).Sum(j => aInputOffsets[j] * Slope(aRule, j, Math.Sign(aInputOffsets[j])));
        return fHigh > fLow ? Math.Clamp((pos - fLow) / (fHigh - fLow) - 0.5, -0.5, 0.5) : 0;
      }
    }
  }
}
