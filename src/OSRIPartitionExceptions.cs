/*
 * Defines two exception types raised by schema handling. The first stores the name of a blank
 * schema field and the kind of schema it sits in, and builds its own message from them when none
 * is given. The second is a plain exception with an optional message.
 */
using System;

namespace OSRIUtils
{
    /// <summary>
    /// Exception to report the blank partition field from schema
    /// </summary>
    public class OSRIBlankSchemaException : Exception
    {
        private string m_parameterName;
        private string m_kindName;

        /// <summary>
        /// Passes an empty base message so that Message composes its text from the two stored
        /// names.
        /// </summary>
        public OSRIBlankSchemaException(string argParameterName, string argKindName)
            : base(String.Empty)
        {
            m_parameterName = argParameterName;
            m_kindName = argKindName;
        }

        public OSRIBlankSchemaException(string argMessage, string argParameterName, string argKindName)
            : base(argMessage)
        {
            m_parameterName = argParameterName;
            m_kindName = argKindName;
        }

        /// <summary>
        /// Empty parameter name
        /// </summary>
        public string ParameterName { get { return m_parameterName; } }

        public string KindName { get { return m_kindName; } }

        public override string Message
        {
            get
            {
                // A caller-supplied message wins. Otherwise the text depends on the kind:
                // parameter "size" with kind "Fixed" yields "...The size doesn't have a value in
                // schema with the kind of Fixed.", while a null or empty kind drops that trailing
                // clause.
                if (String.IsNullOrEmpty(base.Message))
                {
                    if (String.IsNullOrEmpty(m_kindName))
                    {
                        return String.Format("System cannot translate the schema. The {0} doesn't have a value.", m_parameterName);
                    }
                    else
                    {
                        return String.Format("System cannot translate the schema. The {0} doesn't have a value in schema with the kind of {1}.", m_parameterName, m_kindName);
                    }
                }
                else
                {
                    return base.Message;
                }
            }
        }
    }

    //------------------------ Application Exception ------------------------

    /// <summary>
    /// Compare schema and disk layout failed.
    /// </summary>
    public class OSRIApplySchemaException : Exception
    {
        public OSRIApplySchemaException() { }

        public OSRIApplySchemaException(string argMessage)
            : base(argMessage) { }
    }
}
