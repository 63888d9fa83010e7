using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Dralenex.System
{
  /// <summary>
  /// Represents a dataset.
  /// </summary>
  public class Dataset
  {
    #region Fields
    /// <summary>
    /// One lock per dataset name, shared by every Dataset instance with that name.
    /// </summary>
    private static ConcurrentDictionary<string, ReaderWriterLockSlim> __DatasetLocks;

    private string _Name;
    private string _Title;
    private string _Path;
    private string _FileName;
    private string _Url;
    private int _UrlExpiration;
    private string _UrlPassword;
    private string _SynchronizeUrl;
    private bool _Synchronized;
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="Dataset" /> class.
    /// </summary>
    /// <param name="name">
    /// The name.
    /// </param>
    /// <param name="title">
    /// The title.
    /// </param>
    /// <param name="path">
    /// The path.
    /// </param>
    /// <param name="fileName">
    /// The file name.
    /// </param>
    /// <param name="url">
    /// The source URL.
    /// </param>
    /// <param name="urlExpiration">
    /// The URL expiration time.
    /// </param>
    /// <param name="urlPassword">
    /// The URL password.
    /// </param>
    /// <param name="synchronizeUrl">
    /// The URL to send a synchronization request.
    /// </param>
    /// <param name="synchronized">
    /// <b>true</b> if data is synchronized; <b>false</b> if data is prepared.
    /// </param>
    public Dataset(string name, string title, string path, string fileName, string url, int urlExpiration, string urlPassword, string synchronizeUrl, bool synchronized)
    {
      _Name = name;
      _Title = title;
      _Path = path;
      _FileName = fileName;
      _Url = url;
      _UrlExpiration = urlExpiration;
      _UrlPassword = urlPassword;
      _SynchronizeUrl = synchronizeUrl;
      _Synchronized = synchronized;
    }
    #endregion

    #region Methods
    /// <summary>
    /// The lock table has to exist before any Lock or Unlock call.
    /// </summary>
    [InvokeDuringInitialization]
    private static void __Initialize()
    {
      __DatasetLocks = new ConcurrentDictionary<string, ReaderWriterLockSlim>();
    }

    /// <summary>
    /// Locks the dataset.
    /// </summary>
    /// <param name="write">
    /// <b>true</b> for write access; <b>false</b> for read access.
    /// </param>
    public void Lock(bool write)
    {
      // Recursion is allowed, so a thread holding the lock can take it again; each entry needs its
      // own matching Unlock.
      var lockInstance = __DatasetLocks.GetOrAdd(_Name, s => new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion));
      var locked = false;
      if (write)
      {
        // Waits up to 5000 ms (five seconds) before giving up.
        locked = lockInstance.TryEnterWriteLock(5000);
      }
      else
      {
        locked = lockInstance.TryEnterReadLock(5000);
      }
      // On timeout the caller sees a user-facing message instead of blocking further.
      if (!locked)
      {
        throw new UserException("Timeout", "Please try your request later.");
      }
    }

    /// <summary>
    /// Unlocks the dataset.
    /// </summary>
    /// <param name="write">
    /// <b>true</b> for write access; <b>false</b> for read access.
    /// </param>
    public void Unlock(bool write)
    {
      // The lock normally already exists from Lock; this factory runs only when Unlock is called
      // first.
      var lockInstance = __DatasetLocks.GetOrAdd(_Name, s => new ReaderWriterLockSlim());
      if (write)
      {
        lockInstance.ExitWriteLock();
      }
      else
      {
        lockInstance.ExitReadLock();
      }
    }
    #endregion

    #region Properties
    /// <summary>
    /// Gets the name.
    /// </summary>
    public string Name => _Name;

    /// <summary>
    /// Gets the title.
    /// </summary>
    public string Title
    {
      get
      {
        // An empty or whitespace title falls back to the name.
        if (string.IsNullOrWhiteSpace(_Title))
        {
          return _Name;
        }
        else
        {
          return _Title;
        }
      }
    }

    /// <summary>
    /// Gets the path.
    /// </summary>
    public string Path => _Path;

    /// <summary>
    /// Gets the file name.
    /// </summary>
    public string FileName => _FileName;

    /// <summary>
    /// Gets the path and file name.
    /// </summary>
    public string PathAndFileName => global::System.IO.Path.Combine(_Path, _FileName);

    /// <summary>
    /// Gets the URL from which the data is sourced.
    /// </summary>
    public string Url => _Url;

    /// <summary>
    /// Gets the URL expiration time, in minutes.
    /// </summary>
    public int UrlExpiration => _UrlExpiration;

    /// <summary>
    /// Gets the URL password.
    /// </summary>
    public string UrlPassword => _UrlPassword;

    /// <summary>
    /// Gets the URL to send a synchronization request.
    /// </summary>
    public string SynchronizeUrl => _SynchronizeUrl;

    /// <summary>
    /// Gets <b>true</b> if data is synchronized, <b>false</b> if data is prepared.
    /// </summary>
    public bool Synchronized => _Synchronized;
    #endregion
  }
}
