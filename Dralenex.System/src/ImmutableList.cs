using System;
using System.Collections;
using System.Collections.Generic;

namespace Dralenex.System
{
  /// <summary>
  /// Represents an immutable sequential list of items.
  /// </summary>
  /// <remarks>
  /// <para>
  ///   The <see cref="ImmutableList&lt;T&gt;"/> class represents a strongly-typed,
  ///   sequential list of items that is immutable, meaning that once it is created
  ///   it cannot be changed. It is ideal for lists of items that will not change
  ///   for the lifetime of the object that contains it.
  /// </para>
  /// <para>
  ///   The <see cref="ImmutableList&lt;T&gt;"/> class supports object initialization.
  ///   Using the default constructor, access to the <see cref="Initializer"/> is not
  ///   provided. To access the initializer, use the <see cref="ImmutableList(out
  ///   Initializer)"/> constructor when instantiating an <see cref="ImmutableList&lt;T&gt;"/>
  ///   object or an object that contains an <see cref="ImmutableList&lt;T&gt;"/> object
  ///   (which should have a similar constructor overload).
  /// </para>
  /// <para>
  ///   You can also use array notation to access the items of the immutable list,
  ///   since <see cref="ImmutableList&lt;T&gt;"/> supports the same array indexers
  ///   that the <see cref="List&lt;T&gt;"/> class does.
  /// </para>
  /// </remarks>
  /// <example>
  ///   <code lang="C#">
  ///     ImmutableList&lt;string> immutableList = new List&lt;string>{"foo", "bar", "baz"};
  ///     
  ///     Console.WriteLine(immutableList[1]);
  ///     Assert.IsTrue(immutableList.Contains("bar"));
  ///   </code>
  /// </example>
  /// <typeparam name="T">
  ///   Item type.
  /// </typeparam>
  public class ImmutableList<T> :
    ImmutableObjectWithInitializer,
    IEnumerable<T>
  {
    /// <summary>
    /// The backing list.
    /// </summary>
    List<T> _List;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImmutableList&lt;T>"/>
    /// class.
    /// </summary>
    public ImmutableList()
    {
      // The backing list is created by the Initializer constructor, so even this overload yields
      // an empty, non-null list; the initializer itself is discarded, so nothing can be added
      // afterwards through it.
      this.CreateInitializer();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImmutableList&lt;T>"/>
    /// class.
    /// </summary>
    /// <param name="initializer">
    ///   Receives the <see cref="Initializer"/> object when initializing.
    /// </param>
    public ImmutableList(out Initializer initializer)
    {
      // The caller receives the only handle that can add items; anything it adds is visible
      // through this instance at once, because it writes to the same backing list.
      initializer = (Initializer)this.CreateInitializer();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ImmutableList&lt;T>"/>
    /// class with a collection of items.
    /// </summary>
    /// <param name="list">
    ///   Collection of items.
    /// </param>
    public ImmutableList(IEnumerable list)
    {
      // Each element is cast to T while enumerating, so an element of another type throws
      // InvalidCastException, and a null list throws before any item is added.
      Initializer initializer = (Initializer)this.CreateInitializer();
      foreach (T item in list) initializer.Add(item);
      // The object is marked initialized only after every item has been copied.
      _Initialized = true;
    }

    #region Operators

    /// <summary>
    /// Implicitly converts an instance of the <see cref="Array"/>
    /// class into an instance of the <see
    /// cref="ImmutableList&lt;T>"/> class using generic syntax.
    /// </summary>
    /// <remarks>
    /// <para>
    ///   The objects in the array must be of type <typeparamref name="T"/>.
    /// </para>
    /// </remarks>
    /// <param name="array">
    ///   A <see cref="Array"/> object.
    /// </param>
    /// <returns>
    ///   An <see cref="ImmutableList&lt;T>"/> object.
    /// </returns>
    public static implicit operator ImmutableList<T>(Array array)
    {
      // Goes through the IEnumerable constructor, so every array element must be castable to T;
      // the items are copied into a new backing list.
      return new ImmutableList<T>(array);
    }

    /// <summary>
    /// Implicitly converts an instance of the <see cref="ArrayList"/>
    /// class into an instance of the <see
    /// cref="ImmutableList&lt;T>"/> class using generic syntax.
    /// </summary>
    /// <remarks>
    /// <para>
    ///   The objects in the <see cref="ArrayList"/> must be of type <typeparamref name="T"/>.
    /// </para>
    /// </remarks>
    /// <param name="arrayList">
    ///   An <see cref="ArrayList"/> object.
    /// </param>
    /// <returns>
    ///   An <see cref="ImmutableList&lt;T>"/> object.
    /// </returns>
    public static implicit operator ImmutableList<T>(ArrayList arrayList)
    {
      // Same rules as the array conversion: elements are cast one by one and copied.
      return new ImmutableList<T>(arrayList);
    }

    /// <summary>
    /// Implicitly converts an instance of the <see cref="List&lt;T>"/>
    /// collection class into an instance of the <see
    /// cref="ImmutableList&lt;T>"/> class.
    /// </summary>
    /// <param name="list">
    ///   A <see cref="List&lt;T>"/> object.
    /// </param>
    /// <returns>
    ///   An <see cref="ImmutableList&lt;T>"/> object.
    /// </returns>
    public static implicit operator ImmutableList<T>(List<T> list)
    {
      // The items are copied, so later changes to the source list never show up in the immutable
      // list.
      return new ImmutableList<T>(list);
    }

    #endregion

    #region Indexers

    /// <summary>
    /// Gets the <typeparamref name="T"/> item at the specified index.
    /// </summary>
    public T this[int index]
    {
      get
      {
        // An index outside 0..Count-1 throws ArgumentOutOfRangeException from the backing list.
        return _List[index];
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Determines whether an item is in the immutable list.
    /// </summary>
    /// <param name="item">
    ///   The item to locate in the immutable list.
    /// </param>
    /// <returns>
    ///   <b>true</b> if <paramref name="item"/> is found in the immutable
    ///   list; otherwise <b>false</b>.
    /// </returns>
    public bool Contains(T item)
    {
      return _List.Contains(item);
    }

    /// <summary>
    /// Copies the list to an existing one-dimensional Array, starting at the
    /// specified array index.
    /// </summary>
    /// <param name="array">
    ///   The one-dimensional Array that is the destination of the elements
    ///   copied from the immutable list. The Array must have zero-based
    ///   indexing.
    /// </param>
    /// <param name="arrayIndex">
    ///   The zero-based index in <paramref name="array"/> at which copying
    ///   begins.
    /// </param>
    public void CopyTo(T[] array, int arrayIndex)
    {
      _List.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// Gets a value indicating how many items are in the immutable list.
    /// </summary>
    public int Count
    {
      get
      {
        return _List.Count;
      }
    }

    /// <summary>
    /// Creates an initializer for the <see cref="ImmutableObjectWithInitializer"/>
    /// class.
    /// </summary>
    /// <param name="initialized">
    ///   Indicates if the object has been initialized.
    /// </param>
    /// <returns>
    ///   An <see cref="ImmutableObjectInitializer"/> object.
    /// </returns>
    protected override ImmutableObjectInitializer _CreateInitializer(bool initialized)
    {
      return new Initializer(this, initialized);
    }

    /// <summary>
    /// Searches for an item that matches the conditions defined by the
    /// specified predicate, and returns the first occurrence within the
    /// immutable list.
    /// </summary>
    /// <param name="match">
    ///   The <see cref="Predicate&lt;T>"/> delegate that defines the conditions
    ///   of the item to search for.
    /// </param>
    /// <returns>
    ///   The first item that matches the conditions defined by the specified
    ///   predicate, if found; otherwise, the default value for type <typeparamref
    ///   name="T"/>.
    /// </returns>
    public T Find(Predicate<T> match)
    {
      // A miss returns default(T), so for reference types a stored null and "not found" look the
      // same; use FindIndex to tell them apart.
      return _List.Find(match);
    }

    /// <summary>
    /// Searches for an element that matches the conditions defined by the
    /// specified predicate, and returns the zero-based index of the first
    /// occurrence within the immutable list.
    /// </summary>
    /// <param name="match">
    ///   The <see cref="Predicate&lt;T>"/> delegate that defines the conditions
    ///   of the element to search for.
    /// </param>
    /// <returns>
    ///   The zero-based index of the first occurrence of an element that
    ///   matches the conditions defined by <paramref name="match"/>, if
    ///   found; otherwise, -1.
    /// </returns>
    public int FindIndex(Predicate<T> match)
    {
      return _List.FindIndex(match);
    }

    /// <summary>
    /// Gets an enumerator that iterates through the immutable list.
    /// </summary>
    /// <returns>
    ///   An enumerator that can be used to iterate through the immutable list.
    /// </returns>
    public IEnumerator<T> GetEnumerator()
    {
      // Yields item by item instead of returning the backing list's enumerator, so callers cannot
      // cast the result back to a List<T> and change it.
      foreach (T item in _List) yield return item;
    }

    /// <summary>
    /// Gets an enumerator that iterates through the immutable list.
    /// </summary>
    /// <returns>
    ///   An enumerator that can be used to iterate through the immutable list.
    /// </returns>
    IEnumerator IEnumerable.GetEnumerator()
    {
      foreach (T item in _List) yield return item;
    }

    /// <summary>
    /// Searches for the specified object and returns the zero-based index of
    /// the first occurrence within the entire immutable list.
    /// </summary>
    /// <param name="item">
    ///   The object to locate in the immutable list.
    /// </param>
    /// <returns>The zero-based index of the first occurrence of item within
    /// the entire immutable list, if found; otherwise, -1.</returns>
    public int IndexOf(T item)
    {
      return _List.IndexOf(item);
    }

    /// <summary>
    /// Copies the elements of the immutable list to a new array.
    /// </summary>
    /// <returns>
    ///   An array containing copies of the elements of the immutable list.
    /// </returns>
    public T[] ToArray()
    {
      return _List.ToArray();
    }

    #endregion

    #region Member classes

    /// <summary>
    /// Initializes and completes the construction of an instance of the
    /// <see cref="ImmutableList&lt;T&gt;"/> class.
    /// </summary>
    public class Initializer : ImmutableObjectWithInitializer.Initializer<ImmutableList<T>>
    {
      /// <summary>
      /// Initializes a new instance of the <see cref="Initializer"/> class.
      /// </summary>
      /// <param name="object">
      ///   The <see cref="ImmutableList&lt;T&gt;"/> object being constructed.
      /// </param>
      /// <param name="initialized">
      ///   Indicates if the object has already been initialized.
      /// </param>
      public Initializer(ImmutableList<T> @object, bool initialized)
        : base(@object, initialized)
      {
        // Every new initializer replaces the backing list with an empty one, so creating a second
        // initializer for the same object drops its earlier contents.
        _Object._List = new List<T>();
      }

      /// <summary>
      /// Adds an item to the end of the list being initialized.
      /// </summary>
      /// <param name="item">
      ///   The <typeparamref name="T"/> item to be added to the end
      ///   of the list. The value can be null for reference types.
      /// </param>
      public void Add(T item)
      {
        _Object._List.Add(item);
      }

      /// <summary>
      /// Adds the items of the specified collection to the end of the list
      /// being initialized.
      /// </summary>
      /// <param name="collection">
      ///   The collection whose items should be added to the end of the list
      ///   being initialized. The collection itself cannot be null, but it can
      ///   contain elements that are null, if type T is a reference type.
      /// </param>
      public void AddRange(IEnumerable<T> collection)
      {
        _Object._List.AddRange(collection);
      }
    }

    #endregion
  }
}
