using System.IO;
using System.Runtime.Serialization;

namespace MyMediaEchoService
{
    public static class CloneObject
    {
        /// <summary>
        /// A deep copy, made by a DataContractSerializer round trip.
        /// </summary>
        public static T Clone<T>(T source)
        {
            // A null source gives default(T) without constructing a serializer.
            if (source == null)
                return default(T);

            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, source);
                // WriteObject leaves the stream at its end, so it must be rewound before
                // ReadObject.
                ms.Position = 0;
                return (T)serializer.ReadObject(ms);
            }
        }
    }
}
