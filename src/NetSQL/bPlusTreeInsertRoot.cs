using System;

namespace NetSQL
{
    public partial class BPlusTree<Type>
    {
        /// <summary>
        /// Hands newRoot's only key and its right child, newRoot.Children[0], to parent in key
        /// order. A full parent is split: the middle of its five keys goes up to its own parent,
        /// two keys stay on each side, and a split root gives a new root above both halves.
        /// </summary>
        void InsertRoot(KeyNode<Type> parent, KeyNode<Type> newRoot)
        {
            var key = newRoot.Keys[0];
            var child = newRoot.Children[0];
            var count = GetKeyCount(parent);
            var keys = new Type[5];
            var children = new KeyNode<Type>[6];
            Array.Copy(parent.Keys, keys, count);
            Array.Copy(parent.Children, children, count + 1);

            // Equal keys go right, so the new key follows every key at or below it.
            var position = 0;
            while (position < count && keys[position].CompareTo(key) <= 0)
            {
                ++position;
            }
            Array.Copy(keys, position, keys, position + 1, count - position);
            Array.Copy(children, position + 1, children, position + 2, count - position);
            keys[position] = key;
            children[position + 1] = child;
            child.Parent = parent;

            if (count < 4)
            {
                Array.Copy(keys, parent.Keys, count + 1);
                Array.Copy(children, parent.Children, count + 2);
                return;
            }

            var right = new KeyNode<Type>(false);
            for (var i = 0; i < 4; ++i)
            {
                parent.Keys[i] = i < 2 ? keys[i] : default;
                right.Keys[i] = i < 2 ? keys[i + 3] : default;
            }
            for (var i = 0; i < 5; ++i)
            {
                parent.Children[i] = i < 3 ? children[i] : null;
                right.Children[i] = i < 3 ? children[i + 3] : null;
                if (right.Children[i] != null)
                {
                    right.Children[i].Parent = right;
                }
            }

            var up = new KeyNode<Type>(false);
            up.Keys[0] = keys[2];
            if (parent.Parent != null)
            {
                up.Children[0] = right;
                right.Parent = parent.Parent;
                InsertRoot(parent.Parent, up);
            }
            else
            {
                up.Children[0] = parent;
                up.Children[1] = right;
                parent.Parent = up;
                right.Parent = up;
                _root = up;
            }
        }
    }
}
