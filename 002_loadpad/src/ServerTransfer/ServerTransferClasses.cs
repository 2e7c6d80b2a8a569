/*
 * Declares the data carriers for moving files to a server. It covers a metadata record, a part of
 * a file that can be serialized by DataContract or binary serialization, and a keyed list of
 * names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace loadpad.ServerTransfer
{
    public class MetaFileTrance
    {
        /// <summary>
        /// Each instance gets its own four-byte array.
        /// </summary>
        public byte[] str = new byte[4];
        public int sz = 999;
        public uint arrayhash;
        public uint parts;
    }

    [DataContract]
    [Serializable]
    public class FileTrance
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int Part { get; set; }
        [DataMember]
        public byte[] barray { get; set; }
        /// <summary>
        /// This length is stored next to the bytes and set independently of barray's actual length.
        /// </summary>
        [DataMember]
        public int barraylength { get; set; }
    }

    [DataContract]
    public class JFileListClass
    {
        /// <summary>
        /// список имен и хешей
        /// </summary>
        [DataMember]
        public Dictionary<int, string> Names { get; set; }
    }
}
