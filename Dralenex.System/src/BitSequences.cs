/*
 * Stores a long sequence of boolean values as run-length pairs, each pair meaning some true bits
 * followed by some false bits, and combines two such stores bit by bit with AND or OR.
 * BitSequences.Add appends pairs and merges each one into a pending pair, held in _LastTrueCount
 * and _LastFalseCount, until a new pair can no longer follow it. Add also cuts the stream into
 * slices of BitSequence.MaxCount bits, and _SliceOffsets records the index of the first pair of
 * each slice. And and Or match the slices of both inputs by index, combine each pair of slices in
 * parallel with Slice.And or Slice.Or, and join the per-slice results with __MergeResults.
 * GetBitMask expands the pairs into one byte per bit, also one slice per parallel task.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Dralenex.System
{
  //BitSequence

  public struct BitSequence //<
  {
    /// <summary>
    /// Bits per slice. Pending counts never exceed the bits in the current slice, so with 32768
    /// here they always fit in a ushort.
    /// </summary>
    public const ushort MaxCount = 32768;

    /// <summary>
    /// Leading true bits of the pair; the FalseCount false bits come after them, so one pair never
    /// puts a false bit before a true one.
    /// </summary>
    public ushort TrueCount;
    public ushort FalseCount;

    public BitSequence(ushort trueCount,ushort falseCount)
    {
      TrueCount = trueCount;
      FalseCount = falseCount;
    }

    /// <summary>
    /// Computed as int, so two ushort counts near their limit add without wrapping.
    /// </summary>
    public int Count
    { get
      { return TrueCount + FalseCount; } //<
    }
  }

  //BitSequences

  public class BitSequences
  {
    /// <summary>
    /// Finished pairs in bit order. The pair still being built is kept in _LastTrueCount and
    /// _LastFalseCount instead, and GetSequence returns it at index _Bits.Count.
    /// </summary>
    List<BitSequence> _Bits;
    /// <summary>
    /// Index into _Bits of the first pair of each slice. The constructor adds entry 0, so
    /// SliceCount is at least 1 even for an empty store.
    /// </summary>
    List<int> _SliceOffsets;
    int _LastTrueCount;
    int _LastFalseCount;
    /// <summary>
    /// _Count is the total number of stored bits; _SliceCount is the number of bits already placed
    /// in the current, last slice.
    /// </summary>
    int _Count;
    int _SliceCount;

    //BitSequences
    public BitSequences()
    {
      _Bits = new List<BitSequence>();
      _SliceOffsets = new List<int>(); //<
      _SliceOffsets.Add(0); //<
    }

    /// <summary>
    /// Concatenates the given stores in array order by replaying each one through
    /// Add(BitSequences), so slice boundaries are recomputed for the combined bits.
    /// </summary>
    public BitSequences(BitSequences[] bitSequences): this()
    {
      for (int index = 0; index < bitSequences.Length; index++)
      { Add(bitSequences[index]); } //<
    }

    //Add
    public void Add(BitSequence bitSequence)
    {
      // Appends a pair after all bits stored so far, keeping each slice at no more than MaxCount
      // bits. A slice filled to exactly MaxCount stays open; the next Add then overflows with
      // remainder equal to the whole pair, which moves entirely into the new slice.
      _Count += bitSequence.Count;
      _SliceCount += bitSequence.Count;
      // Worked case: with 32760 bits in the slice, adding 10 true and 5 false gives 32775, so
      // remainder is 7. The first 8 true bits close the old slice, and the pending pair becomes 2
      // true, 5 false in the new slice.
      if (_SliceCount > BitSequence.MaxCount)
      {
        // The pending pair lies wholly in the old slice, so it is stored before any split piece.
        _Bits.Add(new BitSequence((ushort)_LastTrueCount,(ushort)_LastFalseCount)); //<
        int remainder = _SliceCount - BitSequence.MaxCount;
        if (remainder == bitSequence.Count)
        {
          _LastTrueCount = bitSequence.TrueCount; //<+
          _LastFalseCount = bitSequence.FalseCount; //<+
        }
        else if (remainder > bitSequence.FalseCount)
        {
          // The boundary falls inside the true bits: the first Count - remainder trues stay in the
          // old slice, and the remaining trues plus all the falses start the new one.
          _Bits.Add(new BitSequence((ushort)(bitSequence.Count - remainder),0)); //<
          _LastTrueCount = remainder - bitSequence.FalseCount; //<+
          _LastFalseCount = bitSequence.FalseCount; //<+
        }
        else
        {
          // The boundary falls inside the false bits. For example, 10 true, 5 false with remainder
          // 3 stores 10 true, 2 false and leaves 0 true, 3 false pending.
          _Bits.Add(new BitSequence(bitSequence.TrueCount,(ushort)(bitSequence.FalseCount - remainder))); //<
          _LastTrueCount = 0;
          _LastFalseCount = remainder; //<+
        }
        // The new slice starts after every pair stored so far, so its offset is the current list
        // length, and the pending pair is its first pair.
        _SliceOffsets.Add(_Bits.Count); //<+
        _SliceCount = remainder;
      }
      else if (
        _LastTrueCount == 0 && bitSequence.TrueCount == 0 || //<+
        _LastFalseCount == 0) //<+ //<+
      {
        // && binds tighter than ||. Pairs merge when both are all false, or when the pending pair
        // has no false bits, so the new trues follow its trues directly; either way the sum still
        // reads as trues, then falses. The initial empty pending pair always merges.
        _LastTrueCount += bitSequence.TrueCount; //<+
        _LastFalseCount += bitSequence.FalseCount; //<+
      }
      else
      {
        // Otherwise the new trues would follow pending falses, so the pending pair is finished and
        // the new one becomes pending.
        _Bits.Add(new BitSequence((ushort)_LastTrueCount,(ushort)_LastFalseCount)); //<
        _LastTrueCount = bitSequence.TrueCount; //<+
        _LastFalseCount = bitSequence.FalseCount; //<+
      }
    }

    public void Add(BitSequences bitSequences)
    {
      // Replays the other store's finished pairs in order and then its pending pair, which carries
      // over its last bits.
      for (int index = 0; index < bitSequences._Bits.Count; index++)
      { Add(bitSequences._Bits[index]); } //<
      Add(new BitSequence((ushort)bitSequences._LastTrueCount,(ushort)bitSequences._LastFalseCount)); //<
    }

    //And
    public static BitSequences And(BitSequences bitSequences1,BitSequences bitSequences2)
    {
      // Slices are matched by index, so both inputs need the same number of slices. Each task
      // writes only its own slot of results.
      if (bitSequences1.SliceCount != bitSequences2.SliceCount) //<
      { throw new InvalidOperationException(); } //<
      BitSequences[] results = new BitSequences[bitSequences1.SliceCount];
      Parallel.For(0,bitSequences1.SliceCount,i => results[i] = Slice.And(bitSequences1.GetSlice(i),bitSequences2.GetSlice(i))); //<
      return __MergeResults(results); //<
    }

    //FalseCount
    public int FalseCount
    { get
      { return _Count - TrueCount; }
    }

    //GetBitMask
    public byte[] GetBitMask()
    {
      // One byte per stored bit: 1 for true, left at 0 for false.
      byte[] bitMask = new byte[_Count]; //<
      Parallel.For(0,SliceCount,i =>
      {
        // Add closes each slice at exactly MaxCount bits, so slice i begins at bit i * MaxCount
        // and the tasks write disjoint ranges.
        int bitMaskIndex = i * BitSequence.MaxCount; //<
        int bitsIndex = _SliceOffsets[i]; //<
        // The last slice runs to SequenceCount, which includes the pending pair returned by
        // GetSequence.
        while (bitsIndex < (i < _SliceOffsets.Count - 1 ? _SliceOffsets[i + 1] : SequenceCount)) //<
        {
          BitSequence bitSequence = GetSequence(bitsIndex); //<
          for (int index = bitMaskIndex; index < bitMaskIndex + bitSequence.TrueCount; index++)
          { bitMask[index] = 1; } //<
          bitMaskIndex += bitSequence.Count; //<
          bitsIndex++;
        }
      }); //<
      return bitMask;
    }

    //GetSequence
    public BitSequence GetSequence(int index)
    {
      // Index _Bits.Count means the pending pair, which is rebuilt from its two counters on each
      // call.
      if (index >= _Bits.Count)
      { return new BitSequence((ushort)_LastTrueCount,(ushort)_LastFalseCount); } //<
      return _Bits[index];
    }

    //GetSlice
    public Slice GetSlice(int index)
    {
      // Pair indices [startIndex, endIndex). For the last slice the range ends at SequenceCount,
      // so the pending pair is included.
      int startIndex = _SliceOffsets[index]; //<
      int endIndex = index < _SliceOffsets.Count - 1 ? _SliceOffsets[index + 1] : SequenceCount; //<
      return new Slice(this,startIndex,endIndex); //<
    }

    //MergeResults
    static BitSequences __MergeResults(BitSequences[] results)
    {
      // Lays the per-slice results end to end: result i takes its finished pairs, then its pending
      // pair, starting at sliceOffsets[i]. For example, results with 2 and 3 finished pairs get
      // offsets 0 and 3 and a listCount of 7. The array holds 6, because the last result's pending
      // pair stays pending. SliceCount is at least 1, so results is never empty when called from
      // And or Or.
      int count = 0;
      int listCount = 0;
      int[] sliceOffsets = new int[results.Length]; //<
      for (int index = 0; index < results.Length; index++)
      {
        count += results[index]._Count;
        sliceOffsets[index] = listCount; //<
        listCount += results[index]._Bits.Count + 1; //<
      }
      BitSequence[] bitSequences = new BitSequence[listCount - 1]; //< -1 - Last slice's LastSequence will come from results[results.Length - 1]
      Parallel.For(0,results.Length,i =>
      {
        results[i]._Bits.CopyTo(bitSequences,sliceOffsets[i]); //<
        if (i < results.Length - 1)
        {
          // The pending pair of result i fills the slot just before result i+1 begins; tasks touch
          // disjoint slots.
          bitSequences[sliceOffsets[i + 1] - 1] = new BitSequence((ushort)results[i]._LastTrueCount,(ushort)results[i]._LastFalseCount); //<
        }
      }); //<
      // One slice per result, with offsets at the result starts; the current slice holds the bits
      // of the last result.
      return new BitSequences()
      {
        _Bits = new List<BitSequence>(bitSequences),
        _SliceOffsets = new List<int>(sliceOffsets), //<
        _Count = count,
        _SliceCount = results[results.Length - 1]._Count,
        _LastFalseCount = results[results.Length - 1]._LastFalseCount, //<
        _LastTrueCount = results[results.Length - 1]._LastTrueCount //<
      };
    }

    //Or
    public static BitSequences Or(BitSequences bitSequences1,BitSequences bitSequences2)
    {
      if (bitSequences1.SliceCount != bitSequences2.SliceCount) //<
      { throw new InvalidOperationException(); } //<
      BitSequences[] results = new BitSequences[bitSequences1.SliceCount];
      Parallel.For(0,bitSequences1.SliceCount,i => results[i] = Slice.Or(bitSequences1.GetSlice(i),bitSequences2.GetSlice(i))); //<
      return __MergeResults(results); //<
    }

    //SequenceCount
    public int SequenceCount
    { get
      { return _Bits.Count + 1; } //<
    }

    //SliceCount
    public int SliceCount
    { get
      { return _SliceOffsets.Count; }
    }

    //TrueCount
    public int TrueCount
    { get
    {
      // A full pass over all pairs plus the pending pair, so FalseCount also costs time linear in
      // the number of pairs.
      int count = _LastTrueCount;
      for (int index = 0; index < _Bits.Count; index++)
      { count += _Bits[index].TrueCount; } //<
      return count;
    } }

    //Slice

    public struct Slice //<
    {
      /// <summary>
      /// A view of pair indices [_StartIndex, _EndIndex) in one store; it holds no bits of its own.
      /// </summary>
      BitSequences _BitSequences;
      int _StartIndex;
      int _EndIndex;

      public Slice(BitSequences bitSequences,int startIndex,int endIndex)
      {
        _BitSequences = bitSequences;
        _StartIndex = startIndex;
        _EndIndex = endIndex;
      }

      //And
      public static BitSequences And(Slice slice1,Slice slice2)
      {
        // Walks both slices in step. After _Next, the two current pairs cover the same number of
        // bits. ANDing "a trues then falses" with "b trues then falses" of equal length gives
        // min(a, b) trues, and the rest, max of the false counts, are false.
        BitSequences bitSequences = new BitSequences();
        BitSequence bitSequence1 = new BitSequence(); //<
        int index1 = slice1._StartIndex; //<
        BitSequence bitSequence2 = new BitSequence(); //<
        int index2 = slice2._StartIndex;
        BitSequence remainderSequence = new BitSequence(); //<
        BitSequences nextBitSequences = slice1._BitSequences; //<
        while (index1 < slice1._EndIndex || index2 < slice2._EndIndex)
        {
          _Next(slice1._BitSequences,slice2._BitSequences,ref index1,ref index2,ref bitSequence1,ref bitSequence2,ref remainderSequence,ref nextBitSequences);
          bitSequences.Add(new BitSequence(Math.Min(bitSequence1.TrueCount,bitSequence2.TrueCount),Math.Max(bitSequence1.FalseCount,bitSequence2.FalseCount)));
        }
        return bitSequences;
      }

      /// <summary>
      /// Loads the next pair from each side, or reuses the leftover of the longer pair on its side.
      /// It then cuts the longer pair to the length of the shorter and keeps the cut-off tail in
      /// remainderSequence. nextBitSequences, compared by reference, names the side whose pair was
      /// used up, which is read fresh next time.
      /// </summary>
      static void _Next(BitSequences bitSequences1,BitSequences bitSequences2,ref int index1,ref int index2,ref BitSequence bitSequence1,ref BitSequence bitSequence2,ref BitSequence remainderSequence,ref BitSequences nextBitSequences)
      {
        if (remainderSequence.Count == 0)
        {
          bitSequence1 = bitSequences1.GetSequence(index1++); //<+ //<
          bitSequence2 = bitSequences2.GetSequence(index2++); //<+ //<
        }
        else if (nextBitSequences == bitSequences1)
        {
          bitSequence1 = bitSequences1.GetSequence(index1++); //<+ //<
          bitSequence2 = remainderSequence;
        }
        else
        {
          bitSequence1 = remainderSequence;
          bitSequence2 = bitSequences2.GetSequence(index2++); //<+ //<
        }
        if (bitSequence1.Count == bitSequence2.Count)
        {
          // Equal lengths leave nothing over, so both sides are read fresh next step.
          remainderSequence = new BitSequence(); //<
          return;
        }
        if (bitSequence1.Count > bitSequence2.Count)
        {
          // The longer pair's trues alone exceed the shorter length, so the front piece is all
          // true. For example, 5 true, 5 false against a 3-bit pair becomes 3 true, 0 false,
          // leaving 2 true, 5 false.
          if (bitSequence1.TrueCount > bitSequence2.Count)
          {
            remainderSequence = new BitSequence((ushort)(bitSequence1.TrueCount - bitSequence2.Count),bitSequence1.FalseCount); //<
            bitSequence1 = new BitSequence((ushort)bitSequence2.Count,0); //<
          }
          else
          {
            // The front takes all the trues plus enough falses to reach the shorter length. For
            // example, 2 true, 6 false against 5 bits becomes 2 true, 3 false, leaving 0 true, 3
            // false.
            remainderSequence = new BitSequence(0,(ushort)(bitSequence1.FalseCount - (bitSequence2.Count - bitSequence1.TrueCount))); //<
            bitSequence1 = new BitSequence(bitSequence1.TrueCount,(ushort)(bitSequence2.Count - bitSequence1.TrueCount)); //<
          }
          // The leftover came from side 1, so the next step reads side 2 fresh.
          nextBitSequences = bitSequences2;
        }
        else
        {
          // Mirror of the branch above with the sides swapped.
          if (bitSequence2.TrueCount > bitSequence1.Count)
          {
            remainderSequence = new BitSequence((ushort)(bitSequence2.TrueCount - bitSequence1.Count),bitSequence2.FalseCount); //<
            bitSequence2 = new BitSequence((ushort)bitSequence1.Count,0); //<
          }
          else
          {
            remainderSequence = new BitSequence(0,(ushort)(bitSequence2.FalseCount - (bitSequence1.Count - bitSequence2.TrueCount))); //<
            bitSequence2 = new BitSequence(bitSequence2.TrueCount,(ushort)(bitSequence1.Count - bitSequence2.TrueCount)); //<
          }
          nextBitSequences = bitSequences1;
        }
      }

      //Or
      public static BitSequences Or(Slice slice1,Slice slice2)
      {
        BitSequences bitSequences = new BitSequences();
        BitSequence bitSequence1 = new BitSequence(); //<
        int index1 = slice1._StartIndex; //<
        BitSequence bitSequence2 = new BitSequence(); //<
        int index2 = slice2._StartIndex;
        BitSequence remainderSequence = new BitSequence(); //<
        BitSequences nextBitSequences = slice1._BitSequences; //<
        while (index1 < slice1._EndIndex || index2 < slice2._EndIndex)
        {
          _Next(slice1._BitSequences,slice2._BitSequences,ref index1,ref index2,ref bitSequence1,ref bitSequence2,ref remainderSequence,ref nextBitSequences);
          // OR of equal-length pairs: max of the true counts, then the false bits that remain,
          // which is the min of the false counts.
          bitSequences.Add(new BitSequence(Math.Max(bitSequence1.TrueCount,bitSequence2.TrueCount),Math.Min(bitSequence1.FalseCount,bitSequence2.FalseCount)));
        }
        return bitSequences;
      }
    }
  }
}
