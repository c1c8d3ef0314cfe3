namespace Dorneno.LDAP.ObjectSearcher
{
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Responsible for serializing and deserializing user defined classes.
    /// </summary>
    public static class Serializer
    {
        #region Public Methods

        /// <summary>
        /// Serializes the given object and returns the resultant XML string.
        /// </summary>
        /// <param name="serializationObject">Object to be serialized. This should be a valid user defined defined class that can be used by the XMLSerializer class.</param>
        /// <returns>Serialized XML string.</returns>
        public static string Serialize(object serializationObject)
        {
            // Null overrides and namespace let the serializer come from the shared cache.
            return Serialize(serializationObject, null);
        }

        /// <summary>
        /// Serializes the given object and returns the resultant XML string.
        /// </summary>
        /// <param name="serializationObject">Object to be serialized. This should be a valid user defined defined class that can be used by the XMLSerializer class.</param>
        /// <param name="overrides">XmlAttributeOverrides object containg the overrides eg if you would like to change the namespace of an element.</param>
        /// <returns>Serialized XML string.</returns>
        public static string Serialize(object serializationObject, XmlAttributeOverrides overrides)
        {
            return Serialize(serializationObject, overrides, null);
        }

        /// <summary>
        /// Serializes the given object and returns the resultant XML string.
        /// </summary>
        /// <param name="serializationObject">Object to be serialized. This should be a valid user defined defined class that can be used by the XMLSerializer class.</param>
        /// <param name="overrides">XmlAttributeOverrides object containg the overrides eg if you would like to change the namespace of an element.</param>
        /// <param name="defaultNamespace">The default namespace.</param>
        /// <returns>Serialized xml string.</returns>
        public static string Serialize(object serializationObject, XmlAttributeOverrides overrides, string defaultNamespace)
        {
            try
            {
                // This check sits inside the try, so a null object is logged and returns null
                // instead of throwing to the caller.
                if (serializationObject == null)
                {
                    throw new ArgumentNullException("serializationObject");
                }

                byte[] serializedBytes = SerializeToByteArray(serializationObject, overrides, defaultNamespace);
                // Decoded as UTF-8; Deserialize encodes the string back with UTF-8, so the two
                // methods pair up.
                return Encoding.UTF8.GetString(serializedBytes, 0, serializedBytes.Length);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Failed to serialize.{0}ErrorDetails{1}", Environment.NewLine, ex), "Error");
                // Every failure, including a null argument, ends here, so callers must test the
                // result for null.
                return null;
            }
        }

        /// <summary>
        /// DeSerializes the given xml string into an object of type passed.
        /// </summary>
        /// <param name="xml">Xml string that needs to be deserialized into the object.</param>
        /// <param name="type">Type of the object in which the string needs to be deserialized.</param>
        /// <returns>Object of the type deserialized.</returns>
        public static object Deserialize(string xml, Type type)
        {
            return Deserialize(xml, type, null);
        }

        /// <summary>
        /// DeSerializes the given xml string into an object of given type.
        /// </summary>
        /// <typeparam name="T">Type of class into which the xml needs to be deserialized</typeparam>
        /// <param name="xml">Xml string that needs to be deserialized</param>
        /// <param name="defaultNamespace">The default namespace</param>
        /// <returns>Object of the given type.</returns>
        public static T Deserialize<T>(string xml, string defaultNamespace = null) where T : class
        {
            // The class constraint lets a failed deserialization's null be cast to T, so this
            // returns null rather than throwing.
            return (T)Deserialize(xml, typeof(T), defaultNamespace);
        }

        /// <summary>
        /// DeSerializes the given xml string into an object of type passed.
        /// </summary>
        /// <param name="xml">Xml string that needs to be deserialized into the object.</param>
        /// <param name="type">Type of the object in which the string needs to be deserialized.</param>
        /// <param name="defaultNamespace">Default namespace for serialization</param>
        /// <returns>Object of the type deserialized.</returns>
        public static object Deserialize(string xml, Type type, string defaultNamespace)
        {
            object deserializedObject = null;
            try
            {
                // This uses the same key format as SerializeIntoStream, so a serializer built on
                // either path is reused by the other. A null and an empty namespace give the same
                // key, e.g. "Dorneno.Ldap.ObjectSearcher.LdapUser|".
                string cacheKey = type.ToString() + "|" + defaultNamespace;
                XmlSerializer serializer = Cache.GetCache<XmlSerializer>(cacheKey);
                if (serializer == null)
                {
                    // Null is mapped to an empty default namespace, matching the key built from a
                    // null namespace.
                    serializer = new XmlSerializer(type, defaultNamespace ?? string.Empty);
                    Cache.SetCache<XmlSerializer>(cacheKey, serializer);
                }

                // A null xml throws here and is logged, so the method returns null.
                using (Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                {
                    deserializedObject = serializer.Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Failed to de-serialize to type '{0}'.{1}ErrorDetails{2}", type.FullName, Environment.NewLine, ex), "Error");
            }

            // Null after any failure, which is only logged.
            return deserializedObject;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Serializes the given object into byte array.
        /// </summary>
        /// <param name="serializationSubject">Object to be serialized. This should be a valid user defined defined class that can be used by the XMLSerializer class.</param>
        /// <param name="overrides">XmlAttributeOverrides object containg the overrides eg if you would like to change the namespace of an element.</param>
        /// <param name="defaultNamespace">Default namespace for serialization</param>
        /// <returns>Serialized byte array.</returns>
        private static byte[] SerializeToByteArray(object serializationSubject, XmlAttributeOverrides overrides, string defaultNamespace)
        {
            if (serializationSubject == null)
            {
                throw new ArgumentNullException("serializationSubject");
            }

            byte[] serializedBytes;
            // The cast holds because SerializeToStream always creates a MemoryStream.
            using (var serializedStream = (MemoryStream)SerializeToStream(serializationSubject, overrides, defaultNamespace))
            {
                // ToArray copies the whole buffer regardless of the stream position.
                serializedBytes = serializedStream.ToArray();
                serializedStream.Close();
                serializedStream.Dispose();
            }

            return serializedBytes;
        }

        /// <summary>
        /// Seraizlies the given object into a stream.
        /// </summary>
        /// <param name="serializationSubject">Object to be serialized. This should be a valid user defined defined class that can be used by the XMLSerializer class.</param>
        /// <param name="overrides">XmlAttributeOverrides object containg the overrides eg if you would like to change the namespace of an element.</param>
        /// <param name="defaultNamespace">Default namespace for serialization</param>
        /// <returns>Serialzed stream.</returns>
        private static Stream SerializeToStream(object serializationSubject, XmlAttributeOverrides overrides, string defaultNamespace)
        {
            if (serializationSubject == null)
            {
                throw new ArgumentNullException("serializationSubject");
            }

            Stream serializedStream = new MemoryStream();
            SerializeIntoStream(serializationSubject, serializedStream, overrides, defaultNamespace);
            // Rewound so a caller reading the stream starts at the document's first byte;
            // SerializeToByteArray does not depend on it.
            serializedStream.Seek(0, SeekOrigin.Begin);
            return serializedStream;
        }

        /// <summary>
        /// Serializes the given object into the passed out parameter stream.
        /// </summary>
        /// <param name="serializationSubject">Object to be serialized. This should be a valid user defined defined class that can be used by the XMLSerializer class.</param>
        /// <param name="serializationStream">Stream out parameter into which the serialize will happen.</param>
        /// <param name="overrides">XmlAttributeOverrides object containg the overrides eg if you would like to change the namespace of an element.</param>
        /// <param name="defaultNamespace">Default namespace for serialization</param>
        private static void SerializeIntoStream(object serializationSubject, Stream serializationStream, XmlAttributeOverrides overrides, string defaultNamespace)
        {
            // Both guards run before any cache lookup, so a null argument never touches the cache.
            if (serializationSubject == null)
            {
                throw new ArgumentNullException("serializationSubject");
            }

            if (serializationStream == null)
            {
                throw new ArgumentNullException("serializationStream");
            }

            // A serializer with overrides is not cached: the cache key holds only the type and the namespace
            string cacheKey = serializationSubject.GetType().ToString() + "|" + defaultNamespace;
            XmlSerializer serializer = overrides == null ? Cache.GetCache<XmlSerializer>(cacheKey) : null;
            if (serializer == null)
            {
                // The two null arguments are extra types and root attribute; a null
                // defaultNamespace is passed through as is.
                serializer = new XmlSerializer(serializationSubject.GetType(), overrides, null, null, defaultNamespace);
                if (overrides == null)
                {
                    Cache.SetCache<XmlSerializer>(cacheKey, serializer);
                }
            }

            // Writes from the stream's current position; SerializeToStream rewinds afterwards.
            serializer.Serialize(serializationStream, serializationSubject);
        }
        #endregion
    }
}
