using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace CoefficientViewer
{
  internal static class Extensions
  {
    public static IEnumerable<double> Linearize(this double[,] arr)
    {
      // Column-major: a 2x3 grid yields [0,0],[1,0],[0,1],[1,1],...
      for (int j = 0; j < arr.GetLength(1); j++)
        for (int i = 0; i < arr.GetLength(0); i++)
          yield return arr[i, j];
    }

    public static void WriteToBinaryStream(this IEnumerable<bool> bits, BinaryWriter bw)
    {
      byte b1 = 0;
      byte num = 1;
      foreach (bool flag in bits)
      {
        if (flag)
          b1 |= num;
        num <<= 1;
        // The mask wraps to zero after the eighth shift, so each full byte is written and the mask
        // restarts at bit 0.
        if (num == (byte) 0)
        {
          bw.Write(b1);
          b1 = (byte) 0;
          num = (byte) 1;
        }
      }
      // A non-1 mask means a partial byte is pending; its unused high bits stay zero. Ten flags
      // give two bytes.
      if ((int) num <= 1)
        return;
      bw.Write(b1);
    }

    public static IEnumerable<bool> ToEnumerable(this BitArray ba)
    {
      for (int i = 0; i < ba.Length; ++i)
        yield return ba[i];
    }

    public static void WriteToBinaryStream(this BitArray ba, BinaryWriter bw)
    {
      ba.ToEnumerable().WriteToBinaryStream(bw);
    }

    public static void ReadFromBinaryStream(this BitArray ba, BinaryReader br)
    {
      byte num1 = 0;
      byte num2 = 1;
      for (int index = 0; index < ba.Length; ++index)
      {
        // Reads one byte per eight flags, least significant bit first, matching the writer; the
        // reader must know the flag count.
        if (index % 8 == 0)
        {
          num1 = br.ReadByte();
          num2 = (byte) 1;
        }
        ba[index] = ((int) num1 & (int) num2) > 0;
        num2 <<= 1;
      }
    }
  }
}
