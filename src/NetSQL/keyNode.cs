using System;

namespace NetSQL
{
    /// <summary>
    /// One tree node. Up to 4 keys and 5 children, so child i holds values below Keys[i], and child
    /// i + 1 holds values at or above it.
    /// </summary>
    public class KeyNode<Type>
    {

        // 5 Pointers per node
        KeyNode<Type>[] _children;
        // 4 Keys per node
        Type[] _keys;
        KeyNode<Type> _parent;

        /// <summary>
        /// Parent KeyNode of the current KeyNode.
        /// </summary>
        public KeyNode<Type> Parent
        {
            get
            {
                return _parent;
            }
            set
            {
                _parent = value;
            }
        }
        /// <summary>
        /// Creates a new KeyNode with its four key slots: a leaf, with Children null, when init is
        /// true, and an internal node with five child slots when it is false.
        /// </summary>
        public KeyNode(bool init)
        {
            if (!init)
            {
                this.Children = new KeyNode<Type>[5];
            }
            this.Keys = new Type[4];
        }

        /// <summary>
        /// Creates a new KeyNode safety containing children and sets children array.
        /// </summary>
        /// <param name="children">KeyNode&lt;T&gt;[] that represents the children of the current KeyNode.</param>
        public KeyNode(KeyNode<Type>[] children)
        {
            // The given array is stored, not copied, so later changes through the caller's
            // reference show up in this node.
            this._children = children;
            this.Keys = new Type[4];
        }

        /// <summary>
        /// Current Children KeyNode&lt;T&gt;
        /// </summary>
        public KeyNode<Type>[] Children
        {
            get
            {
                return _children;
            }
            set
            {
                _children = value;
            }
        }

        /// <summary>
        /// Current Keys
        /// </summary>
        public Type[] Keys
        {
            get
            {
                return _keys;
            }
            set
            {
                _keys = value;
            }
        }
    }
}
