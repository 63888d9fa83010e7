using System;
using System.Collections.Generic;
using System.Reflection;

namespace Dralenex.System
{
  /// <summary>
  /// Manages collections of <see cref="IConfigurationBroker&lt;T&gt;"/>s.
  /// </summary>
  /// <typeparam name="T">
  ///   Data type for configured objects.
  /// </typeparam>
  public class ConfigurationBrokerManager<T> : ConfigurationBrokerManager
  {
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ConfigurationBrokerManager"/>
    /// class.
    /// </summary>
    /// <param name="property">
    ///   Property name.
    /// </param>
    /// <param name="configuration">
    ///   Configuration object.
    /// </param>
    public ConfigurationBrokerManager(String property, Configuration configuration)
    {
      _Property = property;
      _Brokers = new List<IConfigurationBroker<T>>();
      // Cache keys compare case-insensitively, so "Foo" and "foo" share one entry.
      _CachedObjects = new Dictionary<String, T>(StringComparer.OrdinalIgnoreCase);

      // Brokers are kept in discovery order, and that order decides ties when choosing the
      // effective object.
      foreach (Type type in Configuration.GetApplicationTypes(typeof(ConfigurationBrokerAttribute)))
      {
        ConfigurationBrokerAttribute attribute = (ConfigurationBrokerAttribute)Attribute.GetCustomAttribute(type, typeof(ConfigurationBrokerAttribute));
        if (attribute.Property == property)
        {
          try
          {
            // Each broker type needs a constructor taking a Configuration and must implement
            // IConfigurationBroker<T>, or creation or the cast fails.
            _Brokers.Add((IConfigurationBroker<T>)Activator.CreateInstance(type, new Object[] { configuration }));
          }
          catch (TargetInvocationException ex)
          {
            // Rethrows the constructor's own exception instead of the reflection wrapper.
            throw ex.InnerException;
          }
        }
      }
    }

    #endregion

    #region Private instance fields

    /// <summary>
    /// Property to broker.
    /// </summary>
    private String _Property;

    /// <summary>
    /// Brokers being managed.
    /// </summary>
    private List<IConfigurationBroker<T>> _Brokers;

    /// <summary>
    /// Cached objects that can be cached.
    /// </summary>
    private Dictionary<String, T> _CachedObjects;

    /// <summary>
    /// Local object lock.
    /// </summary>
    private readonly Object _CachedObjectsLock = new Object();

    #endregion

    #region Indexer

    /// <summary>
    /// Gets the effective configured object <typeparamref name="T"/> for a key.
    /// </summary>
    /// <param name="key">
    ///   Unique key.
    /// </param>
    public T this[String key]
    {
      get
      {
        return this.GetEffectiveObject(key);
      }
    }

    /// <summary>
    /// Gets the effective configured object <typeparamref name="T"/> for a key.
    /// </summary>
    /// <param name="key">
    ///   Unique key.
    /// </param>
    /// <param name="user">
    ///   An authenticated user.
    /// </param>
    public T this[String key, User user]
    {
      get
      {
        return this.GetEffectiveObject(key, user);
      }
    }

    #endregion

    #region Private static methods

    /// <summary>
    /// Determines the effective configured object from a
    /// set of configured objects.
    /// </summary>
    /// <param name="configuredObjects">
    ///   Configured objects.
    /// </param>
    static ConfiguredObject<T> __DetermineEffectiveConfiguredObject(List<ConfiguredObject<T>> configuredObjects)
    {
      if (configuredObjects.Count == 0)
        return null;

      if (configuredObjects.Count == 1)
        return configuredObjects[0];

      // A later object replaces the current winner only if its context overrides it, so on a tie
      // the earlier one is kept.
      ConfiguredObject<T> effectiveConfiguredObject = configuredObjects[0];
      for (Int32 i = 1; i < configuredObjects.Count; i++)
      {
        if (configuredObjects[i].Context.Overrides(effectiveConfiguredObject.Context))
          effectiveConfiguredObject = configuredObjects[i];
      }

      return effectiveConfiguredObject;
    }

    #endregion

    #region Public instance methods

    /// <summary>
    /// Gets the effective object <typeparamref name="T"/> by key and user.
    /// </summary>
    /// <param name="key">
    ///   Key.
    /// </param>
    /// <returns>
    ///   Effective object or null if no matching configured objects exist.
    /// </returns>
    public T GetEffectiveObject(String key)
    {
      // The lookup runs outside the lock, so two threads may compute the same key. The first to
      // add wins, and the other still returns its own result.
      lock (_CachedObjectsLock)
      {
        if (_CachedObjects.ContainsKey(key))
          return _CachedObjects[key];
      }

      ConfiguredObject<T> configuredObject = this.GetEffectiveConfiguredObject(key);
      // When no object exists the default is returned and nothing is cached, so the brokers are
      // queried again on every call.
      T @object = (configuredObject == null ? default(T) : configuredObject.Object);
      if (configuredObject != null && configuredObject.Cacheable)
      {
        lock (_CachedObjectsLock)
        {
          if (!_CachedObjects.ContainsKey(key))
            _CachedObjects.Add(key, @object);
        }
      }

      return @object;
    }

    /// <summary>
    /// Gets the effective configured object by object key and user.
    /// </summary>
    /// <param name="key">
    ///   Object key.
    /// </param>
    /// <param name="user">
    ///   Authenticated user.
    /// </param>
    public T GetEffectiveObject(String key, User user)
    {
      // Per-user results are never cached.
      ConfiguredObject<T> configuredObject = this.GetEffectiveConfiguredObject(key, user);
      return (configuredObject == null ? default(T) : configuredObject.Object);
    }

    /// <summary>
    /// Gets the effective configured object by object key.
    /// </summary>
    /// <param name="key">
    ///   Object key.
    /// </param>
    public ConfiguredObject<T> GetEffectiveConfiguredObject(String key)
    {
      return __DetermineEffectiveConfiguredObject(new List<ConfiguredObject<T>>(this.GetConfiguredObjects(key)));
    }

    /// <summary>
    /// Gets the configured object by unique key and user.
    /// </summary>
    /// <param name="key">
    ///   Unique key.
    /// </param>
    /// <param name="user">
    ///   Authenticated user.
    /// </param>
    public ConfiguredObject<T> GetEffectiveConfiguredObject(String key, User user)
    {
      return __DetermineEffectiveConfiguredObject(new List<ConfiguredObject<T>>(this.GetConfiguredObjects(key, user)));
    }

    /// <summary>
    /// Gets the enumerable collection of configured objects
    /// <typeparamref name="T"/> for a key.
    /// </summary>
    /// <param name="key">
    ///   Key.
    /// </param>
    public IEnumerable<ConfiguredObject<T>> GetConfiguredObjects(String key)
    {
      List<ConfiguredObject<T>> configuredObjects = new List<ConfiguredObject<T>>();
      foreach (IConfigurationBroker<T> broker in _Brokers)
        configuredObjects.AddRange(broker.GetConfiguredObjects(key));
      return configuredObjects;
    }

    /// <summary>
    /// Gets the enumerable collection of configured objects
    /// <typeparamref name="T"/> for a key and authenticated user.
    /// </summary>
    /// <param name="key">
    ///   Key.
    /// </param>
    /// <param name="user">
    ///   An authenticated user.
    /// </param>
    public IEnumerable<ConfiguredObject<T>> GetConfiguredObjects(String key, User user)
    {
      List<ConfiguredObject<T>> configuredObjects = new List<ConfiguredObject<T>>();
      foreach (IConfigurationBroker<T> broker in _Brokers)
      {
        if (broker is IUserConfigurationBroker<T>)
          configuredObjects.AddRange(((IUserConfigurationBroker<T>)broker).GetConfiguredObjects(key, user));
        else
          configuredObjects.AddRange(broker.GetConfiguredObjects(key));
      }
      return configuredObjects;
    }

    /// <summary>
    /// Gets the enumerable collection of objects
    /// <typeparamref name="T"/> for a key.
    /// </summary>
    /// <param name="key">
    ///   Key.
    /// </param>
    public IEnumerable<T> GetObjects(String key)
    {
      foreach (ConfiguredObject<T> configuredObject in this.GetConfiguredObjects(key))
        yield return configuredObject.Object;
    }

    /// <summary>
    /// Gets the enumerable collection of objects
    /// <typeparamref name="T"/> for a key and authenticated user.
    /// </summary>
    /// <param name="key">
    ///   Key.
    /// </param>
    /// <param name="user">
    ///   An authenticated user.
    /// </param>
    public IEnumerable<T> GetObjects(String key, User user)
    {
      foreach (ConfiguredObject<T> configuredObject in this.GetConfiguredObjects(key, user))
        yield return configuredObject.Object;
    }

    /// <summary>
    /// Gets the enumerable collection of keys.
    /// </summary>
    public IEnumerable<String> Keys
    {
      get
      {
        List<String> allKeys = new List<String>();

        foreach (IConfigurationBroker<T> broker in _Brokers)
          allKeys.AddRange(broker.GetKeys());
        // Duplicates are removed by comparing neighbours exactly, so "Foo" and "foo" are both
        // yielded even though the cache treats them as one key.
        allKeys.Sort();

        String lastKey = null;
        foreach (String key in allKeys)
        {
          if (key != lastKey)
          {
            yield return key;
            lastKey = key;
          }
        }
      }
    }

    /// <summary>
    /// Validates the configured objects.
    /// </summary>
    /// <param name="configuration">
    ///   Configuration object.
    /// </param>
    internal void Validate(Configuration configuration)
    {
      // Obtain validators
      Dictionary<String, List<ConfigurationValidator>> validators = new Dictionary<String, List<ConfigurationValidator>>(StringComparer.OrdinalIgnoreCase);
      foreach (IConfigurationValidator validator in configuration.Validators)
        validator.DefineConfigurationValidators(_Property, delegate(String key, ConfigurationValidator configurationValidator)
        {
          // Validators are grouped per key case-insensitively, across all configured validator
          // sources.
          if (!validators.ContainsKey(key))
            validators[key] = new List<ConfigurationValidator>();
          validators[key].Add(configurationValidator);
        });

      // Validate configured objects
      foreach (String key in validators.Keys)
      {
        foreach (ConfigurationValidator validator in validators[key])
        {
          try
          {
            String message = null;
            if (validator.ValidateAllObjects)
            {
              foreach (ConfiguredObject<T> configuredObject in this.GetConfiguredObjects(key))
              {
                // When validating all objects, the first failure stops the loop and is reported.
                message = validator.Validate(configuration, configuredObject);
                if (message != null) break;
              }
            }
            else
            {
              // If no object is configured for the key, the validator receives null.
              message = validator.Validate(configuration, this.GetEffectiveConfiguredObject(key));
            }
            if (message != null)
              throw new InvalidConfigurationException(_Property + " '" + key + "' is not valid. " + message);
          }
          catch (InvalidConfigurationException)
          {
            // Rethrown as-is so that a validation failure is not wrapped a second time.
            throw;
          }
          catch (Exception ex)
          {
            // Any other validator exception is wrapped with the property and key for context.
            throw new InvalidConfigurationException(_Property + " '" + key + "' is not valid.", ex);
          }
        }
      }
    }
    #endregion
  }
}
