namespace NetSQL
{
    /// <summary>
    /// One node of a tree, holding its data, its parent and its children. A node added to
    /// Children gets this node as its Parent.
    /// </summary>
    public class Node<T>
    {
        public Node(T data)
        {
            m_Data = data;
            m_Children = new NodeCollection<T>(this);
        }

        T m_Data;
        public T Data
        {
            get
            {
                return m_Data;
            }
            set
            {
                m_Data = value;
            }
        }

        Node<T> m_Parent;
        public Node<T> Parent
        {
            get
            {
                return m_Parent;
            }
            set
            {
                m_Parent = value;
            }
        }

        NodeCollection<T> m_Children;
        public NodeCollection<T> Children
        {
            get
            {
                return m_Children;
            }
        }
    }
}
