namespace NetSQL
{
    /// <summary>
    /// A named column: its type and width, its name and its Id within the table.
    /// </summary>
    public class Field : FieldBase
    {
        /// <summary>
        /// Copies the prototype's type and width. Id and FieldName start empty.
        /// </summary>
        public Field(FieldBase prototype)
            : base(prototype.Type, prototype.Length)
        {
        }

        /// <summary>
        /// A column of the given type, with the width that type takes.
        /// </summary>
        public Field(DbDataType type, string name)
            : base(type, GetLength(type))
        {
            m_FieldName = name;
        }

        int m_Id;
        public int Id
        {
            get
            {
                return m_Id;
            }
            set
            {
                m_Id = value;
            }
        }

        string m_FieldName;
        public string FieldName
        {
            get
            {
                return m_FieldName;
            }
            set
            {
                m_FieldName = value;
            }
        }
    }
}
