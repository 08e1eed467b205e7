/*
 * Keeps command parameters in an ArrayList in insertion order and adds lookup by parameter name on
 * top of the positional IList members. Add accepts any object, but the name-based members cast
 * every item to PGDBParameter while scanning.
 */
using System;
using System.Data;
using System.Collections;

namespace PGSql
{
  public class PGDBParameterCollection : IDataParameterCollection
  {
    public PGDBParameterCollection()
    {
    }

    #region IList Members
    public bool IsReadOnly
    {
      get {
        return false;
      }
    }

    /// <summary>
    /// Unlike the public int indexer, this interface indexer also allows replacing an item.
    /// </summary>
    object IList.this[int index]
    {
      get {
        return _internalList[index];
      }
      set {
        _internalList[index] = value;
      }
    }

    void IList.RemoveAt(int index)
    {
      _internalList.RemoveAt(index);
    }

    public void Insert(int index, object value)
    {
      _internalList.Insert(index, value);
    }

    public void Remove(object value)
    {
      _internalList.Remove(value);
    }

    bool IList.Contains(object value)
    {
      return _internalList.Contains(value);
    }

    public void Clear()
    {
      _internalList.Clear();
    }

    int IList.IndexOf(object value)
    {
      return _internalList.IndexOf(value);
    }

    /// <summary>
    /// Returns the new item's position, which is also its argument position in a stored-procedure
    /// call.
    /// </summary>
    public int Add(object value)
    {
      return _internalList.Add(value);
    }

    public bool IsFixedSize
    {
      get {
        return false;
      }
    }

    #endregion

    #region ICollection Members

    public bool IsSynchronized
    {
      get {
        return false;
      }
    }

    public int Count
    {
      get {
        return _internalList.Count;
      }
    }

    public void CopyTo(Array array, int index)
    {
      _internalList.CopyTo(array, index);
    }

    public object SyncRoot
    {
      get {
        return _internalList.SyncRoot;
      }
    }

    #endregion

    #region IEnumerable Members

    public IEnumerator GetEnumerator()
    {
      return _internalList.GetEnumerator();
    }

    #endregion

    #region IDataParameterCollection Members

    /// <summary>
    /// A missing name gives index -1, which ArrayList rejects with ArgumentOutOfRangeException on
    /// both get and set.
    /// </summary>
    public object this[string parameterName]
    {
      get {
        return _internalList[IndexOf(parameterName)];
      }
      set {
        _internalList[IndexOf(parameterName)] = value;
      }
    }

    /// <summary>
    /// Follows the same -1 rule as the string indexer for an unknown name.
    /// </summary>
    public void RemoveAt(string parameterName)
    {
      _internalList.RemoveAt(IndexOf(parameterName));
    }

    public bool Contains(string parameterName)
    {
      return (IndexOf(parameterName)!=-1);
    }

    /// <summary>
    /// Scans linearly with ordinal string equality, and with duplicate names the first match wins.
    /// Any item that is not a PGDBParameter throws InvalidCastException in the foreach cast.
    /// </summary>
    public int IndexOf(string parameterName)
    {
      int i = 0;
      foreach (PGDBParameter item in _internalList)
      {
        if (item.ParameterName == parameterName)
          return i;
        i++;
      }
      return -1;
    }

    /// <summary>
    /// Read-only positional access, used by PGDBCommand when building argument lists.
    /// </summary>
    public object this[int index]
    {
      get {
        return _internalList[index];
      }
    }

    #endregion

    #region Private Utility Methods
    ArrayList _internalList = new ArrayList();
    #endregion
}
}
