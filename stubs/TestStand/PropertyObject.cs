// Stand-in for TestStand's PropertyObject: a plain tree of typed values written from the utility's calls.
// Not NI's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum PropertyValueTypes
    {
        PropValType_Number,
        PropValType_String,
        PropValType_Boolean,
        PropValType_Container,
        PropValType_Reference,
        PropValType_NamedType
    }

    public enum PropertyOptions
    {
        PropOption_NoOptions = 0,
        PropOption_InsertIfMissing = 1
    }

    public class PropertyObject
    {
        internal PropertyValueTypes Type;
        internal bool IsArray;
        internal object Value;
        internal string TypeName;
        internal readonly List<KeyValuePair<string, PropertyObject>> Fields = new List<KeyValuePair<string, PropertyObject>>();
        internal readonly List<PropertyObject> Elements = new List<PropertyObject>();
        int mFlags;
        PropertyObject mAttributes;

        internal PropertyObject(PropertyValueTypes type, bool isArray = false, string typeName = "")
        {
            Type = type == PropertyValueTypes.PropValType_NamedType ? PropertyValueTypes.PropValType_Container : type;
            IsArray = isArray;
            TypeName = typeName ?? string.Empty;
            if (!isArray)
                Value = Type == PropertyValueTypes.PropValType_Number ? 0.0 : Type == PropertyValueTypes.PropValType_String ? string.Empty
                    : Type == PropertyValueTypes.PropValType_Boolean ? (object)false : null;
        }

        public PropertyObject Attributes
        {
            get { return mAttributes ?? (mAttributes = new PropertyObject(PropertyValueTypes.PropValType_Container)); }
        }

        static bool Inserts(int options)
        {
            return (options & (int)PropertyOptions.PropOption_InsertIfMissing) != 0;
        }

        int IndexOfField(string name)
        {
            return Fields.FindIndex(field => field.Key == name);
        }

        // Finds the object a dotted lookup string names ("" is the object itself). With insert, missing
        // containers on the way are added and a missing last one is made by create.
        PropertyObject Find(string lookupString, bool insert, Func<PropertyObject> create, bool mustExist = true)
        {
            PropertyObject current = this;
            if (string.IsNullOrEmpty(lookupString))
                return current;
            // Lookup strings are split only at dots, so an array element written with brackets,
            // such as "Locals.Array[0]", is read as a field of that name and fails; TestStand
            // resolves bracketed offsets in lookup strings.
            string[] names = lookupString.Split('.');
            for (int i = 0; i < names.Length; i++)
            {
                int index = current.Type == PropertyValueTypes.PropValType_Container && !current.IsArray ? current.IndexOfField(names[i]) : -1;
                if (index >= 0)
                    current = current.Fields[index].Value;
                else if (insert && current.Type == PropertyValueTypes.PropValType_Container && !current.IsArray)
                {
                    PropertyObject added = i == names.Length - 1 ? create() : new PropertyObject(PropertyValueTypes.PropValType_Container);
                    current.Fields.Add(new KeyValuePair<string, PropertyObject>(names[i], added));
                    current = added;
                }
                else if (mustExist)
                    throw EngineState.Error(TSError.er_unknown_variable, "'" + lookupString + "'");
                else
                    return null;
            }
            return current;
        }

        PropertyObject Scalar(string lookupString, int options, PropertyValueTypes type)
        {
            PropertyObject found = Find(lookupString, Inserts(options), () => new PropertyObject(type));
            if (found.Type != type || found.IsArray)
                throw EngineState.Error(TSError.er_type_mismatch, "'" + lookupString + "' is not a " + type.ToString().Substring(12) + ".");
            return found;
        }

        PropertyObject Element(int arrayOffset)
        {
            if (!IsArray || arrayOffset < 0 || arrayOffset >= Elements.Count)
                throw EngineState.Error(TSError.er_InvalidParameter, "Array offset " + arrayOffset + " is out of range.");
            return Elements[arrayOffset];
        }

        public bool Exists(string lookupString, int options)
        {
            return Find(lookupString, false, null, false) != null;
        }

        public PropertyObject GetPropertyObject(string lookupString, int options)
        {
            return Find(lookupString, Inserts(options), () => new PropertyObject(PropertyValueTypes.PropValType_Container));
        }

        public void SetPropertyObject(string lookupString, int options, PropertyObject newValue)
        {
            int dot = lookupString.LastIndexOf('.');
            PropertyObject parent = dot < 0 ? this : GetPropertyObject(lookupString.Substring(0, dot), options);
            string name = lookupString.Substring(dot + 1);
            newValue = newValue ?? new PropertyObject(PropertyValueTypes.PropValType_Reference);
            int index = parent.IndexOfField(name);
            if (index >= 0)
                parent.Fields[index] = new KeyValuePair<string, PropertyObject>(name, newValue);
            else if (Inserts(options))
                parent.Fields.Add(new KeyValuePair<string, PropertyObject>(name, newValue));
            else
                throw EngineState.Error(TSError.er_unknown_variable, "'" + lookupString + "'");
        }

        public void NewSubProperty(string lookupString, PropertyValueTypes valueType, bool asArray, string typeNameParam, int options)
        {
            SetPropertyObject(lookupString, (int)PropertyOptions.PropOption_InsertIfMissing, new PropertyObject(valueType, asArray, typeNameParam));
        }

        public void DeleteSubProperty(string lookupString, int options)
        {
            int dot = lookupString.LastIndexOf('.');
            PropertyObject parent = dot < 0 ? this : Find(lookupString.Substring(0, dot), false, null);
            int index = parent.IndexOfField(lookupString.Substring(dot + 1));
            if (index < 0)
                throw EngineState.Error(TSError.er_unknown_variable, "'" + lookupString + "'");
            parent.Fields.RemoveAt(index);
        }

        public void SetSubPropertyIndex(string lookupString, int options, string subPropertyName, int index)
        {
            PropertyObject container = Find(lookupString, false, null);
            int current = container.IndexOfField(subPropertyName);
            KeyValuePair<string, PropertyObject> field = container.Fields[current];
            container.Fields.RemoveAt(current);
            container.Fields.Insert(index, field);
        }

        public PropertyObject Clone(string lookupString, int options)
        {
            PropertyObject source = Find(lookupString, false, null);
            PropertyObject copy = new PropertyObject(source.Type, source.IsArray, source.TypeName) { Value = source.Value, mFlags = source.mFlags };
            copy.Fields.AddRange(source.Fields.Select(field => new KeyValuePair<string, PropertyObject>(field.Key, field.Value.Clone("", 0))));
            copy.Elements.AddRange(source.Elements.Select(element => element.Clone("", 0)));
            if (source.mAttributes != null)
                copy.mAttributes = source.mAttributes.Clone("", 0);
            return copy;
        }

        public int GetFlags(string lookupString, int options)
        {
            return Find(lookupString, false, null).mFlags;
        }

        public void SetFlags(string lookupString, int options, int flags)
        {
            Find(lookupString, false, null).mFlags = flags;
        }

        public double GetValNumber(string lookupString, int options)
        {
            return (double)Scalar(lookupString, 0, PropertyValueTypes.PropValType_Number).Value;
        }

        public string GetValString(string lookupString, int options)
        {
            return (string)Scalar(lookupString, 0, PropertyValueTypes.PropValType_String).Value;
        }

        public bool GetValBoolean(string lookupString, int options)
        {
            return (bool)Scalar(lookupString, 0, PropertyValueTypes.PropValType_Boolean).Value;
        }

        public object GetValInterface(string lookupString, int options)
        {
            return Scalar(lookupString, 0, PropertyValueTypes.PropValType_Reference).Value;
        }

        public void SetValNumber(string lookupString, int options, double newValue)
        {
            Scalar(lookupString, options, PropertyValueTypes.PropValType_Number).Value = newValue;
        }

        public void SetValString(string lookupString, int options, string newValue)
        {
            Scalar(lookupString, options, PropertyValueTypes.PropValType_String).Value = newValue;
        }

        public void SetValBoolean(string lookupString, int options, bool newValue)
        {
            Scalar(lookupString, options, PropertyValueTypes.PropValType_Boolean).Value = newValue;
        }

        public void SetValInterface(string lookupString, int options, object newValue)
        {
            Scalar(lookupString, options, PropertyValueTypes.PropValType_Reference).Value = newValue;
        }

        public int GetNumElements()
        {
            return Elements.Count;
        }

        // Resizes the array; new elements hold the element type's default value.
        public void SetNumElements(int numElements, int options)
        {
            if (Elements.Count > numElements)
                Elements.RemoveRange(numElements, Elements.Count - numElements);
            while (Elements.Count < numElements)
                Elements.Add(new PropertyObject(Type, false, TypeName));
        }

        public PropertyObject GetPropertyObjectByOffset(int arrayOffset, int options)
        {
            return Element(arrayOffset);
        }

        public void SetPropertyObjectByOffset(int arrayOffset, int options, PropertyObject newValue)
        {
            Element(arrayOffset);
            Elements[arrayOffset] = newValue;
        }

        public string GetValStringByOffset(int arrayOffset, int options)
        {
            return Element(arrayOffset).GetValString("", 0);
        }

        public void SetValStringByOffset(int arrayOffset, int options, string newValue)
        {
            Element(arrayOffset).SetValString("", 0, newValue);
        }

        public double GetValNumberByOffset(int arrayOffset, int options)
        {
            return Element(arrayOffset).GetValNumber("", 0);
        }
    }
}
