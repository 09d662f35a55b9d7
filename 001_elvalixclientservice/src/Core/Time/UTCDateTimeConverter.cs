/*
 * Json.NET converter that writes DateTime values as UTC text in Time.FORMAT and refuses to read
 * dates.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace daldenia.Core.Time
{
    public class UTCDateTimeConverter : DateTimeConverterBase
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is DateTime)
            {
                // ToUniversalTime treats a value of Unspecified kind as local. Any other value
                // type, such as DateTimeOffset, throws below.
                writer.WriteValue(((DateTime)value).ToUniversalTime().ToString(Time.FORMAT));
                return;
            }

            throw new Exception("Expected date object value.");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException("Reading dates is not supported by this converter.");
        }
    }
}
