using System;
using System.Data.Common;
using System.Reflection;

namespace Dralenex.System
{
  /// <summary>
  /// Represents a data provider.
  /// </summary>
  public class DataProvider
  {
    #region Fields
    /// <summary>
    /// Provider described by an assembly name and type names that are resolved once at
    /// construction.
    /// </summary>
    private string _Name;
    private Assembly _Assembly;
    private Type _ConnectionType;
    private Type _ConnectionStringBuilderType;
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="DataProvider" /> class.
    /// </summary>
    /// <param name="name">
    /// The name of the data provider.
    /// </param>
    /// <param name="assembly">
    /// The name of the .NET assembly of the data provider.
    /// </param>
    /// <param name="connectionType">
    /// The name of the connection type.
    /// </param>
    /// <param name="connectionStringBuilderType">
    /// The name of the connection builder type.
    /// </param>
    public DataProvider
    (
      string name,
      string assembly,
      string connectionType,
      string connectionStringBuilderType
    )
    {
      _Name = name;
      // Throws at construction if the assembly cannot be loaded.
      _Assembly = Assembly.Load(assembly);
      // Assembly.GetType returns null for an unknown name; the failure then appears only when a
      // connection or builder is created.
      _ConnectionType = _Assembly.GetType(connectionType);
      _ConnectionStringBuilderType = _Assembly.GetType(connectionStringBuilderType);
    }
    #endregion

    #region Methods
    /// <summary>
    /// Creates a connection instance.
    /// </summary>
    /// <returns>
    /// The newly created connection instance.
    /// </returns>
    public DbConnection CreateConnection()
    {
      // Needs a public parameterless constructor on the connection type.
      return (DbConnection) Activator.CreateInstance(_ConnectionType);
    }

    /// <summary>
    /// Creates a connection string builder instance.
    /// </summary>
    /// <returns>
    /// The newly created connection string builder instance.
    /// </returns>
    public DbConnectionStringBuilder CreateConnectionStringBuilder()
    {
      return (DbConnectionStringBuilder)Activator.CreateInstance(_ConnectionStringBuilderType);
    }
    #endregion

    #region Properties
    /// <summary>
    /// Gets the data provider name.
    /// </summary>
    public string Name => _Name;
    #endregion
  }
}
