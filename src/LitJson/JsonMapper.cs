/*
 * Declares the shared shapes for value mapping: delegates that import a value, export one into a
 * JsonWriter, or create an IJsonWrapper, plus the Condition states and PropertyMetadata, which
 * records a reflected member, whether it is a field, and its type.
 */
using System;
using System.Reflection;


namespace LitJson
{
    internal   delegate object ImporterFunc    (object input);
    public     delegate TValue ImporterFunc<TJson, TValue> (TJson input);
    public     delegate IJsonWrapper WrapperFactory ();

    internal   delegate void ExporterFunc  (object obj, JsonWriter writer);
    public     delegate void ExporterFunc<T> (T obj, JsonWriter writer);

    internal   enum Condition
    {
        InArray,
        InObject,
        NotAProperty,
        Property,
        Value
    }

    internal   struct PropertyMetadata
    {
        public MemberInfo Info;
        public bool       IsField;
        public Type       Type;
    }
}
