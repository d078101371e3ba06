using System.Collections.ObjectModel;

namespace NetSQL
{
    /// <summary>
    /// The children of a Node. Adding a child sets its Parent to the owning node, so a walk can
    /// climb back up the tree.
    /// </summary>
    public class NodeCollection<T> : Collection<Node<T>>
    {
        Node<T> m_Owner;

        public NodeCollection(Node<T> owner)
        {
            m_Owner = owner;
        }

        protected override void InsertItem(int index, Node<T> item)
        {
            item.Parent = m_Owner;
            base.InsertItem(index, item);
        }
    }
}
