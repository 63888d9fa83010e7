/*
 * Holds an int array in blocks of __MaximumNodeLength values. Each block is a Node that keeps its
 * longest stretch of at least __MinimumRunLength equal values as one run and recursively splits
 * the values before and after it into child nodes; stretches with no such run are copied as plain
 * arrays. The indexer finds the block by division and walks the node tree. Map rewrites values
 * through a key table, Select turns a predicate into one bit per value, and ToArray expands every
 * block back. Apart from the single node built from a count and a value, every block but the last
 * holds exactly __MaximumNodeLength values, which the index arithmetic relies on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Dralenex.System
{
  //CompressedIntArray

  public sealed class CompressedIntArray
  {
    const int __MaximumNodeLength = 1024;

    List<Node> _Nodes;
    int _Count;

    //CompressedIntArray
    CompressedIntArray() //<
    { }

    public CompressedIntArray(int[] values)
    {
      {
        // Block count is the length divided by __MaximumNodeLength, rounded up. For example, 2500
        // values give 2 + 1 = 3 blocks, and Node trims the last one to its 452 values.
        int minimumNodeCount = values.Length / __MaximumNodeLength;
        int nodeCount = values.Length % __MaximumNodeLength == 0 ? 0 : 1;
        Node[] nodes = new Node[minimumNodeCount + nodeCount];
        Parallel.For(0,nodes.Length,i => nodes[i] = new Node(values,i * __MaximumNodeLength,__MaximumNodeLength));
        _Nodes = new List<Node>(nodes);
      }
      _Count = values.Length;
    }

    public CompressedIntArray(int count,int value)
    {
      _Nodes = new List<Node>();
      // One run node of any length. With a single node the indexer passes the index through
      // unchanged, so this node may hold more than __MaximumNodeLength values.
      _Nodes.Add(new Node(count,value)); //<
      _Nodes.TrimExcess(); //<
      _Count = count;
    }

    /// <summary>
    /// Each true bit becomes one value: the number of false bits before it. For example, 3 true, 2
    /// false then 1 true, 4 false gives [0, 0, 0, 2]. Blocks go to the thread pool as soon as all
    /// their values are written, while the scan continues.
    /// </summary>
    public CompressedIntArray(BitSequences bits)
    {
      int[] values = new int[bits.TrueCount];
      int minimumNodeCount = values.Length / __MaximumNodeLength;
      int nodeCount = values.Length % __MaximumNodeLength == 0 ? 0 : 1; //<
      Node[] nodes = new Node[minimumNodeCount + nodeCount];

      int nodeIndex = 0;
      // Starts at 1 so Wait cannot return before the scan ends; the final Signal removes this
      // initial count.
      CountdownEvent nodeCountdown = new CountdownEvent(1); //<

      int valueOfIndex = 0, index = 0, length;
      for (int bitsIndex = 0; bitsIndex < bits.SequenceCount; bitsIndex++)
      {
        BitSequence bitSequence = bits.GetSequence(bitsIndex);
        for (int bitsOfIndex = index; bitsOfIndex < index + bitSequence.TrueCount; bitsOfIndex++)
        { values[bitsOfIndex] = valueOfIndex; }
        index += bitSequence.TrueCount;

        // length > 0 means values are written past the end of block nodeIndex, so its values are
        // final. A block that ends exactly at index waits for a later pair or for the tail step
        // below.
        length = index - (nodeIndex + 1) * __MaximumNodeLength;
        while (length > 0)
        {
          nodeCountdown.AddCount(); //<
          // nodeIndex is passed as state, so each work item gets the block number current when it
          // was queued, not the later value of the variable.
          ThreadPool.QueueUserWorkItem(state => //<
          {
            int i = (int)state; //<
            nodes[i] = new Node(values,i * __MaximumNodeLength,__MaximumNodeLength);
            nodeCountdown.Signal(); //<
          },nodeIndex);
          length -= __MaximumNodeLength;
          nodeIndex++;
        }
        valueOfIndex += bitSequence.FalseCount;
      }
      // Builds the last, possibly partial block on this thread; with 2048 values the loop queued
      // block 0 and this builds block 1. With no true bits nothing is built and there are no
      // nodes.
      length = index - nodeIndex * __MaximumNodeLength; //<
      if (length > 0)
      {
        nodes[nodeIndex] = new Node(values,nodeIndex * __MaximumNodeLength,__MaximumNodeLength); //<
      }
      nodeCountdown.Signal(); //<
      nodeCountdown.Wait(); //<
      _Nodes = new List<Node>(nodes);
      _Count = values.Length;
    }

    //operator[]
    public int this[int index]
    { get
    {
      // Read directly, since a lone node may be a run longer than __MaximumNodeLength.
      if (_Nodes.Count == 1) //<
      { return _Nodes[0][index]; } //<
      return _Nodes[index / __MaximumNodeLength][index % __MaximumNodeLength]; //<
    } }

    //Count
    public int Count
    { get
      { return _Count; } //<
    }

    //Map
    public CompressedIntArray Map(int[] keyMap,int nullKeyMap)
    {
      // Uses the private constructor so mapped nodes can be assigned directly; each node keeps its
      // tree shape and run positions.
      CompressedIntArray intArray = new CompressedIntArray(); //<
      intArray._Nodes = new List<Node>(); //<
      foreach (Node node in _Nodes)
      { intArray._Nodes.Add(node.Map(keyMap,nullKeyMap)); } //<
      intArray._Count = _Count; //<
      return intArray; //<
    }

    //Select
    public BitSequences Select(Predicate<int> select)
    {
      BitSequences[] bits = new BitSequences[_Nodes.Count];
      // Each block yields its own BitSequences in parallel, and the BitSequences constructor
      // concatenates them in block order.
      Parallel.For(0,_Nodes.Count,i => bits[i] = _Nodes[i].Select(select));
      return new BitSequences(bits);
    }

    //ToArray
    public int[] ToArray()
    {
      int[] values = new int[_Count];
      // Block i expands to its values and is copied to offset i * __MaximumNodeLength.
      Parallel.For(0,_Nodes.Count,i => _Nodes[i].ToList().CopyTo(values,i * __MaximumNodeLength));
      return values;
    }

    //Node

    sealed class Node
    {
      /// <summary>
      /// Shorter stretches of equal values stay inside plain value arrays.
      /// </summary>
      const int __MinimumRunLength = 32;

      /// <summary>
      /// _RunStart is relative to the start of this node's values. The left child covers values
      /// before the run and the right child those after it; _Values is set only when the node has
      /// no run.
      /// </summary>
      int _RunStart;
      int _RunLength;
      int _RunValue;
      Node _LeftNode;
      Node _RightNode;
      int[] _Values;

      Node() //<
      { }

      public Node(int count,int value)
      {
        _RunStart = 0;
        _RunLength = count; //<
        _RunValue = value; //<
      }

      /// <summary>
      /// Keeps the first longest run of at least __MinimumRunLength equal values; a later run must
      /// be strictly longer to replace it. For example, 100 values with positions 10 to 59 all
      /// equal to 7 give a run at 10 of length 50, a 10-value left child and a 40-value right
      /// child.
      /// </summary>
      public Node(int[] values,int start,int length)
      {
        // Clamps the last block of the array to the values that exist.
        if (start + length > values.Length)
        { length = values.Length - start; } //<

        if (length >= __MinimumRunLength)
        {
          int runStart = 0;
          int runLength = 1;
          int runValue = values[start];
          for (int index = start + 1; index < start + length; index++)
          {
            if (values[index] == runValue)
            { runLength++; }
            else
            {
              if (runLength >= __MinimumRunLength && runLength > _RunLength)
              {
                _RunStart = runStart; //<
                _RunLength = runLength; //<
                _RunValue = runValue; //<
              }
              runStart = index - start; //<
              runLength = 1;
              runValue = values[index];
            }
          }
          // The loop only records a run when a different value ends it, so the final run is
          // checked here.
          if (runLength >= __MinimumRunLength && runLength > _RunLength)
          {
            _RunStart = runStart; //<
            _RunLength = runLength; //<
            _RunValue = runValue; //<
          }
        }
        if (_RunLength > 0)
        {
          if (_RunStart > 0)
          { _LeftNode = new Node(values,start,_RunStart); } //<
          if (_RunStart + _RunLength < length)
          { _RightNode = new Node(values,start + _RunStart + _RunLength,length - (_RunStart + _RunLength)); } //<
        }
        else
        {
          _Values = new int[length];
          Array.Copy(values,start,_Values,0,length); //<
        }
      }

      public int this[int index]
      { get
        {
        if (_Values != null) //<
        { return _Values[index]; } //<>
        if (index < _RunStart)
        { return _LeftNode[index]; } //<
        if (index >= _RunStart + _RunLength) //<+
        { return _RightNode[index - (_RunStart + _RunLength)]; } //<
        return _RunValue; //<>
      } }

      //Map
      public Node Map(int[] keyMap,int nullKeyMap)
      {
        Node node = new Node(); //<
        if (_Values != null)
        {
          node._Values = new int[_Values.Length];
          for (int index = 0; index < _Values.Length; index++)
          {
            // -1 maps to nullKeyMap; every other value is used as an index into keyMap.
            if (_Values[index] != -1)
            { node._Values[index] = keyMap[_Values[index]]; }
            else
            { node._Values[index] = nullKeyMap; } //<
          }
        }
        else
        {
          node._RunStart = _RunStart;
          node._RunLength = _RunLength;
          if (_RunValue != -1)
          { node._RunValue = keyMap[_RunValue]; }
          else
          { node._RunValue = nullKeyMap; } //<
          if (_LeftNode != null)
          { node._LeftNode = _LeftNode.Map(keyMap,nullKeyMap); } //<
          if (_RightNode != null)
          { node._RightNode = _RightNode.Map(keyMap,nullKeyMap); } //<
        }
        return node; //<
      }

      //Select
      public BitSequences Select(Predicate<int> select)
      {
        // Each loop step counts a stretch of matching values, then a stretch of non-matching ones,
        // giving one pair; the first pair may have zero trues. A plain array holds at most
        // __MaximumNodeLength values, so the counts fit in a ushort.
        BitSequences bitSequences = new BitSequences(); //<
        if (_Values != null)
        {
          int index = 0; //<
          while (index < _Values.Length)
          {
            ushort trueCount = 0; //<
            for (; index < _Values.Length && select(_Values[index]); index++)
            { trueCount++; }

            ushort falseCount = 0; //<
            for (; index < _Values.Length && !select(_Values[index]); index++)
            { falseCount++; }

            bitSequences.Add(new BitSequence(trueCount,falseCount)); //<
          }
        }
        else
        {
          // Left part, run and right part are appended in value order so the bits line up with
          // indices.
          if (_LeftNode != null) //<
          { bitSequences.Add(_LeftNode.Select(select)); } //<
          if (_RunLength > 0)
          {
            bool ok = select(_RunValue); //<
            // A whole run yields sequences of one kind only, because all its values give the same
            // result; each sequence holds at most one slice, BitSequence.MaxCount values.
            for (int remaining = _RunLength; remaining > 0; )
            {
              ushort part = (ushort)Math.Min(remaining,BitSequence.MaxCount);
              bitSequences.Add(new BitSequence((ushort)(ok ? part : 0),(ushort)(!ok ? part : 0))); //<
              remaining -= part;
            }
          }
          if (_RightNode != null) //<
          { bitSequences.Add(_RightNode.Select(select)); } //<
        }
        return bitSequences; //<
      }

      //ToList
      public List<int> ToList()
      {
        // Expands the tree in order: left child, the run repeated _RunLength times, then right
        // child.
        List<int> values = new List<int>(); //<
        if (_Values != null)
        { values.AddRange(_Values); } //<
        else
        {
          if (_LeftNode != null) //<
          { values.AddRange(_LeftNode.ToList()); } //<
          if (_RunLength > 0)
          {
            for (int index = 0; index < _RunLength; index++)
            { values.Add(_RunValue); } //<
          }
          if (_RightNode != null) //<
          { values.AddRange(_RightNode.ToList()); } //<
        }
        return values;
      }
    }
  }
}
