/*
 * Holds one measurement sample: three forces behind an IForcesStruct, a time in seconds, a parcel
 * number, an FTI value and four boolean states packed as bits of one flags byte. The constructor
 * zeroes everything, sets the three forces to 0 and records the side. Equality and hashing use the
 * forces, the flags byte and the time, so the parcel number and FTI take no part. GetForce,
 * SetForce and CopyForces all index the same Forces object.
 */
using System;
using CommonLib.Interfaces;

namespace CommonLib.Classes;

public struct MeasurementData : IMeasurementData, IEquatable<MeasurementData>
{
    private byte currentParcelNumber;

    /// <summary>
    /// Bit 0 is InStep, bit 1 IsRecovered, bit 2 LeftRight and bit 3 IsService; the upper four bits
    /// are not touched by this struct.
    /// </summary>
    private byte flags;

    private float fti;

    private float currentTime;

    private readonly IForcesStruct Forces;

    public byte CurrentParcelNumber { readonly get
    {
        return currentParcelNumber;
    } set
    {
        currentParcelNumber = value;
    } }

    public float FTI { readonly get
    {
        return fti;
    } set
    {
        fti = value;
    } }

    public float CurrentTime { readonly get
    {
        return currentTime;
    } set
    {
        currentTime = value;
    } }

    public MeasurementData(LeftRightEnum leftRight)
    {
        // Zeroes every field first. LeftRight and IsService are written after this line because
        // assigning default later would wipe their bits.
        this = default(MeasurementData);
        Forces = default(ForcesStruct);
        SetForce(0, 0f);
        SetForce(1, 0f);
        SetForce(2, 0f);
        LeftRight = leftRight;
        IsService = false;
    }

    public void FillForcesInDroppedFrame(int length)
    {
        // Dropped-frame filling applies only to samples flagged as recovered; entries 0 to
        // length-1 then read -1.
        if (!IsRecovered)
        {
            return;
        }

        for (byte b = 0; b < length; b++)
        {
            Forces[b] = -1f;
        }
    }

    public bool InStep { readonly get
    {
        return (flags & 1) != 0;
    } set
    {
        byte b = 1;
        if (value)
        {
            flags |= b;
        }
        else
        {
            flags &= (byte)(~b);
        }
    } }

    public bool IsRecovered { readonly get
    {
        return (flags & 2) != 0;
    } set
    {
        byte b = 2;
        if (value)
        {
            flags |= b;
        }
        else
        {
            flags &= (byte)(~b);
        }
    } }

    public LeftRightEnum LeftRight { readonly get
    {
        // Yields 0 or 1 from bit 2. The setter stores any nonzero value as that one bit, so only
        // the values 0 and 1 read back unchanged.
        return (LeftRightEnum)((flags & 4) / 4);
    } set
    {
        byte b = 4;
        if (value != 0)
        {
            flags |= b;
        }
        else
        {
            flags &= (byte)(~b);
        }
    } }

    public bool IsService { readonly get
    {
        return (flags & 8) != 0;
    } set
    {
        byte b = 8;
        if (value)
        {
            flags |= b;
        }
        else
        {
            flags &= (byte)(~b);
        }
    } }

    public readonly TimeSpan CurrentTimeTS => TimeSpan.FromSeconds(CurrentTime);

    public readonly string CurrentTimeTSstring => LibUtilities.Utility.FormatTime(CurrentTimeTS);

    public static bool operator ==(MeasurementData a, object b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(MeasurementData a, object b)
    {
        return !a.Equals(b);
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((MeasurementData)obj);
    }

    public readonly bool Equals(MeasurementData other)
    {
        // Forces are compared through object.Equals of the forces object, so the result follows
        // that type's Equals override.
        return ((object)Forces).Equals(other.Forces) && flags == other.flags && CurrentTime == other.CurrentTime;
    }

    public override readonly int GetHashCode()
    {
        // Combines the three forces, the flags byte and the time with a multiply-and-add pattern
        // in unchecked arithmetic, so overflow wraps instead of throwing; only Forces[0] to
        // Forces[2] are read.
        return (((((((unchecked(1648440402 * -1521134295) + Forces[0].GetHashCode()) * -1521134295) + Forces[1].GetHashCode()) * -1521134295) + Forces[2].GetHashCode()) * -1521134295) + flags.GetHashCode()) * -1521134295 + CurrentTime.GetHashCode();
    }

    public readonly IForcesStruct GetForces()
    {
        return Forces;
    }

    public readonly float GetForce(int index)
    {
        return Forces[index];
    }

    public void SetForce(int index, float value)
    {
        Forces[index] = value;
    }

    public readonly float TotalForce()
    {
        return Forces.TotalForce;
    }

    public void CopyForces(IForcesStruct forcesFrom)
    {
        // A null source leaves the current forces as they are.
        if (forcesFrom == null)
        {
            return;
        }

        for (int i = 0; i < ForcesStruct.Length; i++)
        {
            SetForce(i, forcesFrom[i]);
        }
    }

    public readonly bool IsOverThreshold(float threshold)
    {
        // The test is inclusive: a total of 10 against a threshold of 10 counts as over.
        return TotalForce() >= threshold;
    }
}
