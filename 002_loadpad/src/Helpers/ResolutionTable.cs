/*
 * Three lookup tables keyed by the same force-step labels, which use a decimal comma: a byte code
 * per label, a multiplier equal to 5 divided by the label's newtons, and the label's newtons
 * themselves. The string getters look a label up directly, while the int getters first map a code
 * back to its label through GetName.
 */
using System.Collections.Generic;

namespace loadpad.Helpers;

public static class ResolutionTable
{
    public static Dictionary<string, byte> Resolutions = new Dictionary<string, byte>
    {
        { "0,001 N", 119 },
        { "0,002 N", 120 },
        { "0,005 N", 123 },
        { "0,01 N", 127 },
        { "0,02 N", 129 },
        { "0,05 N", 131 },
        { "0,1 N", 132 },
        { "0,2 N", 133 },
        { "0,5 N", 135 },
        { "1 N", 140 },
        { "2,5 N", 145 },
        { "5 N", 150 },
        { "10 N", 155 },
        { "20 N", 160 },
        { "30 N", 163 }
    };

    /// <summary>
    /// Each entry is 5 divided by the step: 0,01 N gives 500, and 30 N gives 5/30, about 0.1667.
    /// </summary>
    public static Dictionary<string, double> Multipliers = new Dictionary<string, double>
    {
        { "0,001 N", 5000.0 },
        { "0,002 N", 2500.0 },
        { "0,005 N", 1000.0 },
        { "0,01 N", 500.0 },
        { "0,02 N", 250.0 },
        { "0,05 N", 100.0 },
        { "0,1 N", 50.0 },
        { "0,2 N", 25.0 },
        { "0,5 N", 10.0 },
        { "1 N", 5.0 },
        { "2,5 N", 2.0 },
        { "5 N", 1.0 },
        { "10 N", 0.5 },
        { "20 N", 0.25 },
        { "30 N", 0.16666667 }
    };

    public static Dictionary<string, double> MultipliersS3 = new Dictionary<string, double>
    {
        { "0,001 N", 0.001 },
        { "0,002 N", 0.002 },
        { "0,005 N", 0.005 },
        { "0,01 N", 0.01 },
        { "0,02 N", 0.02 },
        { "0,05 N", 0.05 },
        { "0,1 N", 0.1 },
        { "0,2 N", 0.2 },
        { "0,5 N", 0.5 },
        { "1 N", 1.0 },
        { "2,5 N", 2.5 },
        { "5 N", 5.0 },
        { "10 N", 10.0 },
        { "20 N", 20.0 },
        { "30 N", 30.0 }
    };

    public static byte GetResolution(string val)
    {
        // An empty label returns 1; a null label or one not in the table makes the dictionary
        // indexer throw.
        if (!(val == ""))
        {
            return Resolutions[val];
        }

        return 1;
    }

    public static double GetMultiplier(string val)
    {
        if (!(val == ""))
        {
            return Multipliers[val];
        }

        return 1.0;
    }

    public static double GetMultiplierS3(string val)
    {
        if (!(val == ""))
        {
            return MultipliersS3[val];
        }

        return 1.0;
    }

    public static double GetMultiplier(int val)
    {
        return Multipliers[GetName(val)];
    }

    public static double GetMultiplierS3(int val)
    {
        return MultipliersS3[GetName(val)];
    }

    public static string GetName(int val)
    {
        // Code 0 is read as 150, the code of 5 N. Any code not in the table also falls back to 5
        // N, so GetMultiplier(127) gives 500 while GetMultiplier(1) gives 1.
        if (val == 0)
        {
            val = 150;
        }

        foreach (KeyValuePair<string, byte> resolution in Resolutions)
        {
            if (resolution.Value == val)
            {
                return resolution.Key;
            }
        }

        return "5 N";
    }
}
