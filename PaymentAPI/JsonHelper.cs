/*
 * Wraps Newtonsoft.Json to turn objects into JSON text and to turn JSON text back into a typed
 * object, a typed list, an anonymous-type instance or a JObject tree. The methods share no state.
 * Only DeserializeJsonToObject is static, so the other methods need an instance.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace PaymentAPI
{

    internal class JsonHelper
    {
        /// <summary>
        /// 传入什么类型，就会序列化特定的属性
        /// </summary>
        public string SerializeObject(object o)
        {
            // Default settings write every public property and field of the runtime type, null
            // values included.
            var str = JsonConvert.SerializeObject(o);
            return str;
        }

        /// <typeparam name="T">需要与json对应的类型</typeparam>
        public static T DeserializeJsonToObject<T>(string json) where T : class
        {
            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(json);
            object o = serializer.Deserialize(new JsonTextReader(sr), typeof(T));
            // The as cast returns null instead of throwing when the result is not a T, for example
            // when the JSON text is the literal null.
            T t = o as T;

            return t;

        }

        public List<T> DeserializeJsonToList<T>(string json) where T : class
        {
            JsonSerializer serializer = new JsonSerializer();
            StringReader sr = new StringReader(json);
            object o = serializer.Deserialize(new JsonTextReader(sr), typeof(List<T>));
            // As with the single-object case, a JSON null gives a null list rather than an empty
            // one.
            List<T> list = o as List<T>;
            return list;

        }

        /// <summary>
        /// 反序列化匿名类对象
        /// </summary>
        /// <typeparam name="T">匿名类</typeparam>
        /// <param name="anonymousTypeObject">匿名类类型的对象</param>
        public T DeserializeAnonymousType<T>(string json, T anonymousTypeObject)
        {
            // Only the type of anonymousTypeObject is used as the template, and its values are not
            // copied into the result.
            T t = JsonConvert.DeserializeAnonymousType(json, anonymousTypeObject);
            return t;
        }

        public JObject DesJson(string json)
        {
            // Parse throws a JsonReaderException when the text is not a JSON object, for example a
            // top-level array.
            return JObject.Parse(json);
        }

    }
}
