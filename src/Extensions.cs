/*
 * Flattens a 2D double array column by column, and packs or unpacks bit sequences to binary
 * streams at eight bits per byte, least significant bit first. The reader fetches a new byte every
 * eight bits, so it reads as many bytes as the writer wrote for the same length.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace CoefficientViewer
{
  internal static class Extensions
  {
    public static IEnumerable<double> Linearize(this double[,] arr)
    {
      // The column loop is outer, so a 2x2 array yields [0,0], [1,0], [0,1], [1,1].
      for (int j = 0; j < arr.GetLength(1); j++)
        for (int i = 0; i < arr.GetLength(0); i++)
          yield return arr[i, j];
    }

    public static void WriteToBinaryStream(this IEnumerable<bool> bits, BinaryWriter bw)
    {
      byte current = 0;
      byte mask = 1;
      foreach (bool bit in bits)
      {
        if (bit)
          current |= mask;
        mask <<= 1;
        if (mask == 0)
        {
          bw.Write(current);
          current = 0;
          mask = 1;
        }
      }
      // A mask of 1 means no bits are pending, so ten bits give two bytes, the second holding two
      // bits.
      if (mask <= 1)
        return;
      bw.Write(current);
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
      byte current = 0;
      byte mask = 1;
      for (int index = 0; index < ba.Length; ++index)
      {
        if (index % 8 == 0)
        {
          current = br.ReadByte();
          mask = 1;
        }
        ba[index] = (current & mask) > 0;
        mask <<= 1;
      }
    }
  }
}
