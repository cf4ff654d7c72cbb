// Stand-in for TestStand's ResultLog, which reads raw results files (.tsr). Not NI's code, and not NI's
// file format: the stand-in reads its own plain XML format.
//
//   <ResultLog Version="2" UniqueId="ID#:abc123" OnTheFly="false">
//     <Record Type="Begin" ExecutionId="1" ThreadId="1">
//       <Container><Boolean Name="IsController">false</Boolean><Boolean Name="IsTestSocket">true</Boolean></Container>
//       <Container><String Name="ModelType">Sequential</String></Container>
//       <String/><Number>1</Number><Number>0</Number><Number>0</Number><Number>0</Number>
//     </Record>
//     ...
//   </ResultLog>
//
// Each child of a Record is one of the record's objects, in order. Values: Number, String, Boolean,
// Container (its children carry Name; Type="..." names a type, TypeVersion its version), Array (its children
// are the elements) and Reference (its one child, or none for null). Record Type is the name of the record
// type without its "ResultLogRecordType_" prefix. A Version below 2 is an old format (error -17098). A file
// without its closing </ResultLog> was not closed when written: the records before the cut still read, and a
// cut record is a defective object. A named type whose TypeVersion differs from the version already loaded
// in the process is a name conflict. The report paths of a processed file are kept one per line in the
// file's .tsrinfo beside it; the engine's result processing appends them.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum ResultLogRecordTypes
    {
        ResultLogRecordType_None = 0,
        ResultLogRecordType_Undefined = 0,
        ResultLogRecordType_Unknown = 1,
        ResultLogRecordType_Ignored = 1,
        ResultLogRecordType_Begin = 2,
        ResultLogRecordType_End = 3,
        ResultLogRecordType_PreBatch = 4,
        ResultLogRecordType_PostBatch = 5,
        ResultLogRecordType_PreUUT = 6,
        ResultLogRecordType_PostUUT = 7,
        ResultLogRecordType_BatchStart = 8,
        ResultLogRecordType_BatchLoop = 8,
        ResultLogRecordType_BatchDone = 9,
        ResultLogRecordType_BatchLoopEnd = 9,
        ResultLogRecordType_UUTStart = 10,
        ResultLogRecordType_UUTIteration = 10,
        ResultLogRecordType_UUTDone = 11,
        ResultLogRecordType_UUTIterationEnd = 11,
        ResultLogRecordType_OnTheFly = 12,
        ResultLogRecordType_OnTheFlyResult = 12,
        ResultLogRecordType_OnTheFlyStepResults = 12
    }

    public class ResultLog
    {
        const int SupportedVersion = 2;
        XmlReader mReader;
        bool mAtEnd;

        internal string Path { get; private set; }
        public bool ClosedWhenWritten { get; private set; }
        public bool OnTheFly { get; private set; }
        public string UniqueId { get; private set; }

        public void Open(string path)
        {
            Close();
            string text = File.ReadAllText(path);
            Path = path;
            ClosedWhenWritten = text.TrimEnd().EndsWith("</ResultLog>", StringComparison.Ordinal);
            mReader = XmlReader.Create(new StringReader(text));
            try
            {
                if (mReader.MoveToContent() != XmlNodeType.Element || mReader.Name != "ResultLog")
                    throw new XmlException("The root element is not ResultLog.");
            }
            catch (XmlException ex)
            {
                Close();
                throw EngineState.Error(TSError.er_invalid_file, ex.Message);
            }
            int version;
            int.TryParse(mReader.GetAttribute("Version"), out version);
            UniqueId = mReader.GetAttribute("UniqueId") ?? string.Empty;
            OnTheFly = mReader.GetAttribute("OnTheFly") == "true";
            mAtEnd = mReader.IsEmptyElement;
            if (version < SupportedVersion)
            {
                Close();
                throw EngineState.Error(TSError.er_file_format_version, "Version " + version + " is below " + SupportedVersion + ".");
            }
            mReader.Read();
        }

        public void Close()
        {
            if (mReader != null)
                mReader.Dispose();
            mReader = null;
        }

        public bool ReadNextRecord(out ResultLogRecordTypes recordType, out int executionId, out int threadId, out PropertyObject[] objects)
        {
            recordType = ResultLogRecordTypes.ResultLogRecordType_None;
            executionId = threadId = 0;
            objects = null;
            XElement record;
            try
            {
                if (mAtEnd || mReader.MoveToContent() != XmlNodeType.Element)
                {
                    mAtEnd = true;
                    return false;
                }
                record = (XElement)XNode.ReadFrom(mReader);
            }
            catch (XmlException)
            {
                mAtEnd = true;
                throw EngineState.Error(TSError.er_defective_object);
            }
            if (!Enum.TryParse("ResultLogRecordType_" + (string)record.Attribute("Type"), out recordType))
                recordType = ResultLogRecordTypes.ResultLogRecordType_Unknown;
            executionId = (int?)record.Attribute("ExecutionId") ?? 0;
            threadId = (int?)record.Attribute("ThreadId") ?? 0;
            objects = record.Elements().Select(ToPropertyObject).ToArray();
            return true;
        }

        // The report paths that result processing kept in the .tsrinfo beside the file.
        public PropertyObject GetReportPaths()
        {
            string infoPath = Path + ".tsrinfo";
            string[] paths = File.Exists(infoPath) ? File.ReadAllLines(infoPath).Where(line => line.Length > 0).ToArray() : new string[0];
            PropertyObject array = new PropertyObject(PropertyValueTypes.PropValType_String, true);
            array.SetNumElements(paths.Length, 0);
            for (int index = 0; index < paths.Length; index++)
                array.SetValStringByOffset(index, 0, paths[index]);
            return array;
        }

        static PropertyObject ToPropertyObject(XElement element)
        {
            PropertyObject value;
            switch (element.Name.LocalName)
            {
                case "Number":
                    return new PropertyObject(PropertyValueTypes.PropValType_Number) { Value = double.Parse(element.Value, CultureInfo.InvariantCulture) };
                case "String":
                    return new PropertyObject(PropertyValueTypes.PropValType_String) { Value = element.Value };
                case "Boolean":
                    return new PropertyObject(PropertyValueTypes.PropValType_Boolean) { Value = bool.Parse(element.Value) };
                case "Reference":
                    XElement target = element.Elements().FirstOrDefault();
                    return new PropertyObject(PropertyValueTypes.PropValType_Reference) { Value = target == null ? null : ToPropertyObject(target) };
                case "Array":
                    PropertyObject[] elements = element.Elements().Select(ToPropertyObject).ToArray();
                    value = new PropertyObject(elements.Length > 0 ? elements[0].Type : PropertyValueTypes.PropValType_Container, true);
                    value.Elements.AddRange(elements);
                    return value;
                case "Container":
                    value = new PropertyObject(PropertyValueTypes.PropValType_Container, false, (string)element.Attribute("Type"));
                    LoadType(value.TypeName, (string)element.Attribute("TypeVersion"));
                    foreach (XElement field in element.Elements())
                        value.SetPropertyObject((string)field.Attribute("Name"), (int)PropertyOptions.PropOption_InsertIfMissing, ToPropertyObject(field));
                    return value;
                default:
                    throw EngineState.Error(TSError.er_defective_object, "Unknown value <" + element.Name + ">.");
            }
        }

        // A named type is loaded once per process; another version of it conflicts.
        static void LoadType(string typeName, string version)
        {
            if (typeName.Length == 0 || version == null)
                return;
            lock (EngineState.TypeVersions)
            {
                string loaded;
                if (EngineState.TypeVersions.TryGetValue(typeName, out loaded) && loaded != version)
                    throw EngineState.Error(TSError.er_non_unique_name, "Type '" + typeName + "' " + version + " conflicts with the loaded " + loaded + ".");
                EngineState.TypeVersions[typeName] = version;
            }
        }
    }
}
