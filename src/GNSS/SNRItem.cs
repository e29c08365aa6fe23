/*
 * Holds one signal-strength sample that is identified by system, PRN, frequency and signal, with
 * SNR and elevation carried as plain data. CompareTo orders items on those four keys in that
 * priority, and Equals calls it, so items differing only in SNR or elevation count as equal.
 * GetHashCode packs the same four keys, so sorting, equality and hashing agree.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
  public class SNRItem : IComparable, IEquatable<SNRItem>
  {
    public GNSS.System System { get; private set; }
    public byte PRN { get; private set; }
    public GNSS.Frequency Frequency { get; private set; }
    public GNSS.Signal Signal { get; private set; }
    public float SNR { get; private set; }
    public Int32 Elevation { get; private set; }

    public SNRItem(GNSS.System system, byte prn, GNSS.Frequency frequency, GNSS.Signal signal, float snr, Int32 elevation)
    {
      this.System = system;
      this.PRN = prn;
      this.Frequency = frequency;
      this.Signal = signal;
      this.SNR = snr;
      this.Elevation = elevation;
    }

    public override string ToString()
    {
      return String.Format("{0} {1} {2} {3} {4} {5}", System, PRN, Frequency, Signal, SNR, Elevation);
    }

    #region IComparable Members

    /// <summary>
    /// Returns the first nonzero difference found among system, PRN, frequency and signal. For
    /// example, with the same system, PRN 5 against PRN 12 gives -7. An argument of any other type,
    /// including null, throws ArgumentException.
    /// </summary>
    public int CompareTo(object obj)
    {
      if (obj is SNRItem)
      {
        SNRItem that = obj as SNRItem;
        if (this.System == that.System)
        {
          if (this.PRN == that.PRN)
          {
            if (this.Frequency == that.Frequency)
            {
              if (this.Signal == that.Signal)
              {
                return 0;
              }
              return (int)this.Signal - (int)that.Signal;
            }
            return (int)this.Frequency - (int)that.Frequency;
          }
          return this.PRN - that.PRN;
        }
        return (int)this.System - (int)that.System;
      }
      {
        throw new ArgumentException();
      }
    }

    #endregion

    #region IEquatable<SNRItem> Members

    /// <summary>
    /// Equality follows CompareTo, ignoring SNR and Elevation; GetHashCode takes the same four
    /// fields, so hashed collections group equal items.
    /// </summary>
    public bool Equals(SNRItem other)
    {
      return this.CompareTo(other) == 0;
    }

    public override int GetHashCode()
    {
      // Gives each key its own byte: system in bits 24–31, PRN in bits 16–23, frequency in bits
      // 8–15 and signal in bits 0–7. For example, system 1, PRN 7, frequency 2 and signal 3 give
      // 0x01070203.
      return ((int)System << 24) | (PRN << 16) | ((int)Frequency << 8) | (int)Signal;
    }

    #endregion
  }

}
