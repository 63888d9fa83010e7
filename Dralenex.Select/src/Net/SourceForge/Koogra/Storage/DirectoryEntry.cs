using System.Collections.Generic;

namespace Net.SourceForge.Koogra.Storage {
  ///<summary>MSO 2.4.2 The directory entry name comparison method is length dominant.</summary>
  ///<remarks>The Directory Entry in Compound Document Format is a Red-Black Tree.
  ///Root Entry has to be a Black Node with one or two Red Nodes borrowing from it.</remarks>
  public abstract class DirectoryEntry {

    private DirectoryEntry _leftSibling, _rightSibling, _child;

    private string _name;

    public DirectoryEntry(string name) {
      _name = name;
    }

    /// <summary>
    /// Searches only this entry's children. _child is the top of their sibling tree, and the walk
    /// goes left or right by DirectoryEntryNameComparer. Returns null when no name matches.
    /// </summary>
    public DirectoryEntry Find(string name) {
      DirectoryEntryNameComparer comparer = new DirectoryEntryNameComparer();

      DirectoryEntry entry = _child;

      while (null != entry) {
        int result = comparer.Compare(name, entry.Name);

        if (0 == result)
          break;
        else if (result < 0)
          entry = entry.LeftSibling;
        else
          entry = entry.RightSibling;
      }

      return entry;
    }

    #region Properties

    public virtual string Name {
      get {
        return _name;
      }
      set {
        _name = value;
      }
    }

    public virtual DirectoryEntry LeftSibling {
      get {
        return _leftSibling;
      }
      set {
        _leftSibling = value;
      }
    }

    public virtual DirectoryEntry RightSibling {
      get {
        return _rightSibling;
      }
      set {
        _rightSibling = value;
      }
    }

    public virtual DirectoryEntry Child {
      get {
        return _child;
      }
      set {
        _child = value;
      }
    }

    #endregion
  }

  public class DirectoryEntryNameComparer : IComparer<string> {

    public DirectoryEntryNameComparer() {
    }

    /// <summary>Compare two names</summary>
    /// <param name="l">Left name</param>
    /// <param name="r">Right Name</param>
    /// <returns>0 if equal.  -1 if left is less than right.  1 if left is greater than right</returns>
    public int Compare(string l, string r) {
      // Length decides first, so "ZZ" sorts before "AAA". Names of equal length compare
      // case-insensitively in the current culture. A null name throws.
      if (l.Length < r.Length)
        return -1;

      if (l.Length > r.Length)
        return 1;

      return string.Compare(l, r, true);
    }
  }
}
