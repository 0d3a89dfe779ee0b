using System;
using System.IO;
using System.Data;
using System.Windows.Controls;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace FENLEVIA.Assembled
{
    /// <summary>
    /// Marked serializable and implementing ISerializable, so BinaryFormatter calls GetObjectData
    /// to write and the protected (SerializationInfo, StreamingContext) constructor to read. Both
    /// must use the same key names.
    /// </summary>
    [Serializable]
    public class DiscoverySpaceSerializer : DiscoverySpace, System.Runtime.Serialization.ISerializable
	{
		#region Variables

		/// <summary>
		/// Current version of the object being serialized---consider checking when
		/// deserializing us, in order to determine compatibility
		/// </summary>
		private const string _version = "1.0.0.0";

		/// <summary>
		/// Name of the application being serialized---consider checking (in conjunction with
		/// version above) when deserializing
		/// </summary>
        private const string _applicationName = "Sql Scout for MS SQL Server 2005";

        /// <summary>
        /// A flag to indicate upon deserialisation if this object is compatible with the current
        /// </summary>
        private Boolean _isCompatible;

        #endregion

        #region Public Properties

        /// <summary>
        /// True when the deserialised data was written by a compatible version
        /// of this application
        /// </summary>
        public Boolean IsDeserialisationCompatible
        {
            get { return _isCompatible; }
        }

        #endregion

        #region Constructors
        
        /// <summary>
        /// Default constructor, needed if we wish to use the DiscoverySpace object as the base object
        /// to be serialized
        /// </summary>
		public DiscoverySpaceSerializer()
        { 
        }

        /// <summary>
        /// Constructor to be used when wanting to serialize the data
        /// </summary>
        public DiscoverySpaceSerializer(DiscoverySpace source)
        {
            // Takes the nine brushes, the primary id and both button collections from source, so
            // that GetObjectData writes that object's state.
            ParentBasic = source.ParentBasic;
            ParentHighlight = source.ParentHighlight;
            ParentText = source.ParentText;
            ChildBasic = source.ChildBasic;
            ChildHighlight = source.ChildHighlight;
            ChildText = source.ChildText;
            PrimaryBasic = source.PrimaryBasic;
            PrimaryHighlight = source.PrimaryHighlight;
            PrimaryText = source.PrimaryText;
            this._primaryObjectId = source.PrimaryObjectId;
            this._tableCollection = source._tableCollection;
            this._detachedCollection = source._detachedCollection;
        }

        /// <summary>
        /// Constructor that is used by the serializer to deserialize the instance
        /// </summary>
        protected DiscoverySpaceSerializer(SerializationInfo info, StreamingContext context)
        {
            // Each brush comes back from the text that Brush.ToString() wrote in GetObjectData. If
            // a key is missing from the stream, GetValue throws SerializationException before the
            // version check below is reached.
            ParentBasic = SerializationHelper.StringToBrush((String)info.GetValue("ParentBasic", typeof(String)));

            ParentHighlight = SerializationHelper.StringToBrush((String)info.GetValue("ParentHighlight", typeof(String)));

            ParentText = SerializationHelper.StringToBrush((String)info.GetValue("ParentText", typeof(String)));

            ChildBasic = SerializationHelper.StringToBrush((String)info.GetValue("ChildBasic", typeof(String)));

            ChildHighlight = SerializationHelper.StringToBrush((String)info.GetValue("ChildHighlight", typeof(String)));

            ChildText = SerializationHelper.StringToBrush((String)info.GetValue("ChildText", typeof(String)));

            PrimaryBasic = SerializationHelper.StringToBrush((String)info.GetValue("PrimaryBasic", typeof(String)));

            PrimaryHighlight = SerializationHelper.StringToBrush((String)info.GetValue("PrimaryHighlight", typeof(String)));

            PrimaryText = SerializationHelper.StringToBrush((String)info.GetValue("PrimaryText", typeof(String)));

            this._primaryObjectId = (Int32)info.GetValue("PrimaryObjectId", typeof(Int32));
            
            // The two counts give how many numbered entries follow. For example, a ButtonCount of
            // 3 reads the keys Button0, Button1 and Button2.
            Int32 buttonCount = (Int32)info.GetValue("ButtonCount", typeof(Int32));

            Int32 detachedCount = (Int32)info.GetValue("DetachedCount", typeof(Int32));
            
            // Items are added in index order, which restores the order in which GetObjectData
            // wrote them.
            for (Int32 i = 0; i < buttonCount; i++)
            {
                this._tableCollection.Add((DataButtonCollectionSerializer)info.GetValue("Button" + i.ToString(), typeof(DataButtonCollectionSerializer)));
            }

            for (Int32 i = 0; i < detachedCount; i++)
            {
                this._detachedCollection.Add((DataButtonCollectionSerializer)info.GetValue("Detached" + i.ToString(), typeof(DataButtonCollectionSerializer)));
            }

            // Get the version of this serialized object
            String serializedVersion = info.GetString("Version");

            // Get the application name
            String applicationName = info.GetString("ApplicationName");

            // Check version and the name of the application are valid
            if(serializedVersion != _version || applicationName != _applicationName)
            {
                // If not then set flag to not compatible
                _isCompatible = false;
            }
            else
            {
                // Only an exact match of both strings counts as compatible. A mismatch still keeps
                // all the data read above, and only this flag tells the caller.
                _isCompatible = true;
            }
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Called by the base <see cref="System.Runtime.Serialization.Formatters.Binary.BinaryFormatter"/> object
        /// when it is wanting to serialize our object instance
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
            // Brushes are stored as text and parsed back by SerializationHelper.StringToBrush. A
            // null brush throws NullReferenceException here.
            info.AddValue("ParentBasic", ParentBasic.ToString(), typeof(String));
            info.AddValue("ParentHighlight", ParentHighlight.ToString(), typeof(String));
            info.AddValue("ParentText", ParentText.ToString(), typeof(String));
            info.AddValue("ChildBasic", ChildBasic.ToString(), typeof(String));
            info.AddValue("ChildHighlight", ChildHighlight.ToString(), typeof(String));
            info.AddValue("ChildText", ChildText.ToString(), typeof(String));
            info.AddValue("PrimaryBasic", PrimaryBasic.ToString(), typeof(String));
            info.AddValue("PrimaryHighlight", PrimaryHighlight.ToString(), typeof(String));
            info.AddValue("PrimaryText", PrimaryText.ToString(), typeof(String));
            info.AddValue("PrimaryObjectId", this.PrimaryObjectId, typeof(Int32));
            // The counts are written before the numbered entries because the constructor reads
            // them first to know how many Button and Detached keys exist.
            info.AddValue("ButtonCount", this._tableCollection.Count, typeof(Int32));
            info.AddValue("DetachedCount", this._detachedCollection.Count, typeof(Int32));

            for (int i = 0; i < this._tableCollection.Count; i++)
            {
                // Each item is wrapped in a new DataButtonCollectionSerializer, keyed Button0,
                // Button1 and so on, matching the constructor's loop.
                info.AddValue("Button" + i.ToString(), new DataButtonCollectionSerializer(this._tableCollection[i]), typeof(DataButtonCollectionSerializer));
            }

            for (int k = 0; k < this._detachedCollection.Count; k++)
            {
                info.AddValue("Detached" + k.ToString(), new DataButtonCollectionSerializer(this._detachedCollection[k]), typeof(DataButtonCollectionSerializer));
            }

            // To be deserialized in the constructor we provide
            info.AddValue("Version", _version);
            // Changing _version or _applicationName makes IsDeserialisationCompatible false for
            // every stream written before that change.
            info.AddValue("ApplicationName", _applicationName);
		}
        
        /// <summary>
        /// Method to serialize the current class to an array of bytes
        /// </summary>
        public Byte[] ToByteArray()
		{
			// ToArray returns the whole buffer whatever the stream's Position is.
			return ToSerializedBinary().ToArray();
		}

        
        /// <summary>
        /// Method is used to serialize this class using a <see cref="BinaryFormatter"/> object
        /// </summary>
        public MemoryStream ToSerializedBinary()
		{
			MemoryStream tempStream = new MemoryStream();
			// This takes the same lock as FromSerializedBinary, so fields are never replaced by a
			// load while this instance is being written.
			lock(this)
			{
				BinaryFormatter bFormatter = new BinaryFormatter();
				bFormatter.Serialize(tempStream,this);
			}
			// The stream is rewound so the caller can read the serialized data from the start.
			tempStream.Position = 0;
			return tempStream;
		}


        /// <summary>
        /// Method to populate this instance with the un-serialized data
        /// </summary>
        public void FromByteArray(Byte[] data)
		{
			FromSerializedBinary(new MemoryStream(data));
		}
        
        /// <summary>
        /// Method is used to un-serialize a provided stream as a <see cref="BinaryFormatter"/> object
        /// </summary>
        public void FromSerializedBinary(MemoryStream memoryStream)
        {
            // Reading always starts at offset 0, so data placed after other content in the stream
            // cannot be loaded this way.
            memoryStream.Position = 0;
            lock (this)
            {
                BinaryFormatter bFormatter = new BinaryFormatter();
                DiscoverySpaceSerializer loaded = new DiscoverySpaceSerializer();
                // Deserialize runs the protected constructor, which sets _isCompatible. The cast
                // throws InvalidCastException if the stream's root object is of another type.
                loaded = (DiscoverySpaceSerializer)bFormatter.Deserialize(memoryStream);

                // Fields are copied under the lock, so a concurrent ToSerializedBinary on this
                // instance never writes a half-copied state.
                ParentBasic = loaded.ParentBasic;
                ParentHighlight = loaded.ParentHighlight;
                ParentText = loaded.ParentText;
                ChildBasic = loaded.ChildBasic;
                ChildHighlight = loaded.ChildHighlight;
                ChildText = loaded.ChildText;
                PrimaryBasic = loaded.PrimaryBasic;
                PrimaryHighlight = loaded.PrimaryHighlight;
                PrimaryText = loaded.PrimaryText;
                this._primaryObjectId = loaded.PrimaryObjectId;
                this._tableCollection = loaded._tableCollection;
                this._detachedCollection = loaded._detachedCollection;
                // The flag comes from the loaded data, so callers should check
                // IsDeserialisationCompatible after this call.
                this._isCompatible = loaded._isCompatible;
                loaded = null;
            }
        }
        #endregion
    }
}
