namespace Dorneno.LDAP.ObjectSearcher
{
    using System.Collections.Generic;

    /// <summary>
    /// Responsible for caching the objects
    /// </summary>
    public class Cache
    {
        /// <summary>
        /// Static, so one dictionary is shared by every caller in the process. Each read and write
        /// takes lockObject because Dictionary is not safe for concurrent writes.
        /// </summary>
        private static readonly Dictionary<string, object> CacheObjects = new Dictionary<string, object>();
        private static readonly object lockObject = new object();

        /// <summary>
        /// Returns the object cached corresponding to key
        /// </summary>
        /// <typeparam name="T"> Return Type of object</typeparam>
        /// <param name="key">key corresponding to which object needs to be retrieved</param>
        /// <returns>object corresponding to the key</returns>
		public static T GetCache<T>(string key) where T : class
		{
			T returnObject = null;
			lock (lockObject)
			{
				// A key that holds an object of another type gives null, the same as a missing
				// key. A null key makes the dictionary throw.
				returnObject = CacheObjects.ContainsKey(key) ? CacheObjects[key] as T : null;
			}
			return returnObject;
		}
		
		/// <summary>
		/// Creates or updates the cache based on the key
		/// </summary>
		/// <typeparam name="T">Type of the cached object</typeparam>
		/// <param name="key">key to be associated with the object in cache</param>
		/// <param name="value">object to be cached</param>
		public static void SetCache<T>(string key, T value) where T : class
		{
			lock (lockObject)
			{
				// This overwrites any existing entry for the key, whatever its type.
				CacheObjects[key] = value;
			}
		}

        /// <summary>
        /// Removes the corresponding cache from maintained dictionary
        /// </summary>
        /// <typeparam name="T">Type of the cached object</typeparam>
        /// <param name="key">Key corresponding to which cache is stored</param>
		public static void RemoveCache<T>(string key) where T : class
		{
		// Only a value that GetCache<T> finds as a T is removed. A key holding another type stays
		// cached.
		if (GetCache<T>(key) != null)
		{
			lock (lockObject)
			{
				CacheObjects.Remove(key);
			}
		}
	}
    }
}
