/*
 * Describes the PMS line layout read from config_Integration.xml: one item per integration action,
 * each with an ordered list of fields. Load deserializes the file, and DefinePositions then gives
 * every field the start offset that the extractor passes to Substring. GetConfigItem and GetField
 * look up items and fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using RaldeNo.Services.Core;

namespace RaldeNo.Integration.Service.Integration
{
    [XmlRoot]
    public class XmlConfig
    {
        private const string _ConfigFileName = "config_Integration.xml";

        [XmlArrayItem("Item")]
        public List<XmlConfigItem> Items { get; set; }

        public void DefinePositions()
        {
            foreach (var item in Items)
            {
                item.DefinePositions();
            }
        }

        public XmlConfigItem GetConfigItem(Managers.IntegrationAction type)
        {
            // Returns the first item with the given action, or null when the file has none.
            return Items.FirstOrDefault(x => x.Type == type);
        }

        /// <summary>
        /// Carrega o arquivo de configuração para integração com PMS
        /// </summary>
        /// <returns></returns>
        public static XmlConfig Load()
        {
            FileStream fs = null;
            try
            {
                var serializer = new XmlSerializer(typeof(XmlConfig));

                var assembly = Assembly.GetExecutingAssembly();
                var assemblyPath = assembly.Location;
                if (string.IsNullOrEmpty(assemblyPath))
                    assemblyPath = new Uri(assembly.CodeBase).LocalPath;

                fs = new FileStream(Path.Combine(Path.GetDirectoryName(assemblyPath), _ConfigFileName), FileMode.Open);
                var xmlConfig = (XmlConfig)serializer.Deserialize(fs);
                // This must run right after deserializing, because the field start offsets are
                // derived here from field order and lengths.
                xmlConfig.DefinePositions();
                return xmlConfig;
            }
            catch (Exception ex)
            {
                // A failure is logged and rethrown, so callers get the exception. The finally
                // block closes the stream on both paths.
                ErrorsLogger.LogError("INTEGRAÇÃO", string.Format("Não foi possível carregar o arquivo '{0}' de configuração de integração.", _ConfigFileName), ex);
                throw ex;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }
    }

    public class XmlConfigItem
    {
        public XmlConfigItem()
        {
            Fields = new List<Entities.XmlConfigField>();
            // This default is used when the lastNamePosition attribute is absent.
            LastNamePosition = 1;
        }

        [XmlAttribute("type")]
        public Managers.IntegrationAction Type { get; set; }

        [XmlElement("Field")]
        public List<Entities.XmlConfigField> Fields { get; set; }

        [XmlAttribute("lastNamePosition")]
        public int LastNamePosition { get; set; }

        public void DefinePositions()
        {
            // Fields lie back to back in file order. For example, a fixed field "CHI" (3
            // characters) starts at 0, an Apto field with Length 4 starts at 3, and the next field
            // starts at 7. A fixed field's length is the length of its Content, or 0 when the
            // Content is empty.
            int position = 0;
            foreach (var field in Fields)
            {
                field.InitialPosition = position;

                if (field.Type == Entities.FieldType.@fixed)
                    field.Length = string.IsNullOrEmpty(field.Content) ? 0 : field.Content.Length;

                position += field.Length;
            }
        }

        public Entities.XmlConfigField GetField(string fieldName)
        {
            // The name match ignores case and skips fields that have no name. It returns null when
            // nothing matches.
            return Fields.FirstOrDefault(x => x.FieldName != null && x.FieldName.ToUpper() == fieldName.ToUpper());
        }
    }
}
