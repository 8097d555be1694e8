namespace FunctionBlockDesigner
{
    public class AliasParameter
    {
        public string ParameterName { get; set; }
        public int ArrayValue { get; set; }
        public int RegisterValue { get; set; }

        /// <summary>
        /// Serialize the AliasParameter to an XML formatted string.
        /// </summary>
        /// <returns>string</returns>
        public string ToXML()
        {
            string xml = string.Empty;

            // A blank name, which the alias dialog accepts, is written as Alias=""; only a null
            // name is dropped. The output has the form Alias="name" with body "3.12".
            if (ParameterName != null)
            {
                xml = string.Format("<Parameter Alias=\"{0}\">{1}.{2}</Parameter>",
                                    System.Security.SecurityElement.Escape(ParameterName), ArrayValue, RegisterValue);
            }

            return xml;
        }
    }
}
