/*
 * Keeps keys of a comparable reference type in a B+ tree of KeyNode objects, where an internal
 * node has up to four keys and five children and a leaf has only four key slots. Insert and
 * FindLeafNode both walk down from _root by comparing the key with each separator, sending a key
 * equal to a separator to its right child. Insert then fills a free leaf slot and resorts the
 * leaf, or splits a full leaf. DeleteKey removes a key from its leaf, then borrows from or merges
 * with a sibling leaf, handing a parent left with no keys to FixInternal, which merges or rotates
 * internal nodes and may replace _root. Every move of a child must also update its Parent link,
 * because GetMyIndex finds a node's slot by scanning its parent's Children by reference.
 */
using System;
namespace NetSQL
{
    public partial class BPlusTree<Type> where Type : class, IComparable
    {
        /// <summary>
        /// Every descent starts here; the merge steps replace it with the merged node when the old
        /// root loses its last key.
        /// </summary>
        KeyNode<Type> _root;

        public BPlusTree()
        {
            // The root is built with the flag off, so it is an internal node with both its Keys
            // and its Children arrays.
            _root = new KeyNode<Type>(false);
        }

        /// <summary>
        /// Returns the current node object, so a caller sees a root replaced by later merges only
        /// by reading the property again.
        /// </summary>
        public KeyNode<Type> Root => _root;

        /// <summary>
        /// Compares two strings ignoring case, choosing by the runtime type of a, and reports any
        /// other type as equal. Insert, Find and DeleteKey order keys with CompareTo instead.
        /// </summary>
        int CompareTypes(Type a, Type b)
        {
            if (a.GetType() == typeof(string))
            {
                var at = a as string;
                var bt = b as string;

                return string.Compare(at, bt, true);
            }

            return 0;
        }

        public void Insert(Type data)
        {
            // Initial Set, on a root that has never had children. A root left with no keys by
            // deletes keeps its one child, which Insert below descends into.
            if (_root.Keys[0] == null && _root.Children[0] == null)
            {
                // The first key becomes the root's separator and is also stored in the right leaf,
                // because a key equal to a separator is sent right; the left leaf stays empty
                // until a smaller key arrives.
                _root.Keys[0] = data;
                _root.Children[0] = new KeyNode<Type>(true);
                _root.Children[1] = new KeyNode<Type>(true);

                _root.Children[1].Keys[0] = data;

                // DeleteKey and GetMyIndex reach a leaf's slot through Parent, so every attached
                // child needs this link.
                _root.Children[0].Parent = _root;
                _root.Children[1].Parent = _root;

                return;
            }

            // Every later insert walks from the root down to a leaf.
            Insert(_root, data);
        }

        /// <summary>
        /// Recursive descent in which a node without a Children array takes the key as a leaf. For
        /// keys [10,20,_,_], data 15 passes 10 and is less than 20, so it goes to Children[1]; 20
        /// equals Keys[1] and goes to Children[2]; 25 reaches the blank Keys[2] and also goes to
        /// Children[2].
        /// </summary>
        void Insert(KeyNode<Type> node, Type data)
        {
            KeyNode<Type> child;
            int compare;
            var validInsert = false;

            if (node.Children == null)
            {
                this.InsertIntoLeaf(node, data);
                return;
            }

            // Check for blank root keys
            if (node.Keys[0] == null && node.Children != null && node.Children[0] != null)
            {
                // A node whose keys were all removed but that keeps Children[0] passes the key
                // down to it, the same rule Find applies.
                Insert(node.Children[0], data);
                return;
            }

            // At most four keys are checked, so i + 1 never exceeds 4 and Children[i + 1] stays
            // inside the five-slot array.
            for (var i = 0; i < 4; ++i)
            {
                // Check for end or blank node
                if (node.Keys[i] == null)
                {
                    child = node.Children[i];
                    Insert(child, data);
                    validInsert = true;
                    break;
                }

                compare = data.CompareTo(node.Keys[i]);

                if (compare < 0)
                {
                    child = node.Children[i];
                    Insert(child, data);
                    validInsert = true;
                    break;
                }
                else if (compare == 0)
                {
                    // Equal keys go right, which matches where the first insert stored the first
                    // key.
                    child = node.Children[i + 1];
                    Insert(child, data);
                    validInsert = true;
                    break;
                }
            }

            // Reached only when all four keys are set and data is greater than each, so the last
            // child takes it.
            if (!validInsert)
            {
                child = node.Children[4];
                Insert(child, data);
            }
        }

        /// <summary>
        /// Fills the first free slot and resorts the leaf when it has room. Otherwise the four old
        /// keys and the new one are split, three staying in this leaf and two moving to a new leaf
        /// whose first key becomes its separator.
        /// </summary>
        void InsertIntoLeaf(KeyNode<Type> leaf, Type data)
        {
            var blankIndex = GetBlankRowIndex(leaf.Keys);

            if (blankIndex >= 0)
            {
                // After SortArray the blanks sit at the end, so filling the first blank and
                // resorting keeps the keys ordered and packed at the front, which GetKeyCount
                // relies on.
                leaf.Keys[blankIndex] = data;
                SortArray(leaf.Keys);
                return;
            }

            var newLeaf = new KeyNode<Type>(true);

            // Six slots hold the four old keys and the new one; slot 4 stays null and SortArray
            // moves it past the keys.
            Type[] tempArray = new Type[6];

            leaf.Keys.CopyTo(tempArray, 0);

            tempArray[5] = data;

            // Example: leaf a,b,c,d with data e gives a,b,c,d,null,e, which sorts to
            // a,b,c,d,e,null.
            SortArray(tempArray);

            // Populate two new children
            for (var i = 0; i < 4; ++i)
            {
                // With the example above, the left leaf keeps a,b,c, and slot 3 is cleared.
                if (i < 3)
                {
                    leaf.Keys[i] = tempArray[i];
                }
                else
                {
                    leaf.Keys[i] = default;
                }
            }

            // The new leaf takes slots 3 to 5, here d, e and the null, so it starts with two keys
            // and a blank.
            for (var i = 3; i <= 5; ++i)
            {
                newLeaf.Keys[i - 3] = tempArray[i];
            }

            // The new leaf's first key, d in the example, is its separator, held in a fresh
            // internal node whose only child is the new leaf.
            var newRoot = new KeyNode<Type>(false);
            newRoot.Children[0] = newLeaf;
            newRoot.Keys[0] = newLeaf.Keys[0];

            // The new leaf takes the old leaf's parent, and InsertRoot is called with that parent
            // and the new node only when a parent exists.
            newLeaf.Parent = leaf.Parent;

            if (leaf.Parent != null)
            {
                InsertRoot(leaf.Parent, newRoot);
            }
        }

        /// <summary>
        /// Returns the leaf whose key range covers data. It returns null when the root has no
        /// Children array or when Find stops in a leaf whose keys are all smaller than data.
        /// </summary>
        public KeyNode<Type> FindLeafNode(Type data)
        {
            KeyNode<Type> node = null;
            if (_root.Children != null)
            {
                node = Find(_root, data);
            }

            return node;
        }

        /// <summary>
        /// Descends like Insert, sending equal keys to the right child. In a leaf it returns the
        /// node as soon as data is less than or equal to a stored key. If data is greater than
        /// every stored key, the loop ends with childNode null and the leaf case returns null.
        /// Example: in leaf [b,d], c returns the leaf on reaching d, while e returns null.
        /// </summary>
        KeyNode<Type> Find(KeyNode<Type> node, Type data)
        {
            KeyNode<Type> finalNode = null;
            KeyNode<Type> childNode = null;

            var children = node.Children;
            var keys = node.Keys;

            if (keys[0] == null && children != null && children[0] != null)
            {
                return Find(children[0], data);
            }

            int i = 0;
            for (i = 0; i < keys.Length; ++i)
            {
                // Check for end or blank node
                if (keys[i] == null)
                {
                    break;
                }

                var compare = data.CompareTo(keys[i]);

                if (compare < 0)
                {
                    if (children == null)
                    {
                        finalNode = node;
                        return finalNode;
                    }

                    childNode = children[i];
                    break;
                }

                if (compare == 0)
                {
                    if(children == null)
                    {
                        finalNode = node;
                        return finalNode;
                    }

                    childNode = children[i + 1];
                    break;
                }
            }

            // In an internal node, a blank key or passing all four keys leaves childNode null, and
            // i then holds the right slot, which is the blank's index or 4.
            if(finalNode == null)
            {
                if(children == null)
                {
                    return finalNode;
                }

                if(childNode == null)
                {
                    childNode = children[i];
                }
            }

            finalNode = Find(childNode, data);

            return finalNode;
        }

        /// <summary>
        /// Returns the index of the first null slot, or -1 when every slot is filled.
        /// </summary>
        int GetBlankRowIndex(Type[] arr)
        {
            for (int i = 0; i < arr.Length; ++i)
            {
                if (arr[i] == null)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Counts keys up to the first null, so the result is the true key count only while keys
        /// stay packed at the front, as SortArray and the shifting loops keep them.
        /// </summary>
        int GetKeyCount(KeyNode<Type> node)
        {
            int count = 0;
            for (int i = 0; i < node.Keys.Length; ++i)
            {
                if (node.Keys[i] == null)
                {
                    break;
                }

                count += 1;
            }

            return count;
        }

        /// <summary>
        /// Sorts keys ascending and packs the nulls at the end. The default comparer orders null
        /// before any key, so nulls first land at the front and are then shifted out. Example:
        /// [null,c,a,null] sorts to [null,null,a,c]; arrayIndex becomes 2, and the keys move down
        /// to give [a,c,null,null].
        /// </summary>
        void SortArray(Type[] arr)
        {
            Array.Sort(arr);

            // Move Blank Index to end
            var arrayIndex = 0;
            while (arr[arrayIndex] == null)
            {
                ++arrayIndex;
            }

            if (arrayIndex > 0)
            {
                var i = 0;
                // Moves each key down by the number of leading nulls; the second loop then clears
                // the freed tail slots.
                for (i = 0; i < arr.Length - arrayIndex; ++i)
                {
                    arr[i] = arr[i + arrayIndex];
                }
                for (; i < arr.Length; ++i)
                {
                    arr[i] = default;
                }
            }
        }

        /// <summary>
        /// Removes one key from its leaf and returns true. It returns false when FindLeafNode gives
        /// null or the leaf holds no equal key. A leaf left with fewer than two keys borrows from a
        /// sibling leaf holding more than two, trying the left sibling first. Failing that, it
        /// merges with whichever sibling exists, left first, and that merge can leave the parent
        /// empty and send it to FixInternal.
        /// </summary>
        public bool DeleteKey(Type key)
        {
            var success = false;
            var node = this.FindLeafNode(key);
            // myIndex is the leaf's slot among its parent's children, so its left separator is
            // Parent.Keys[myIndex - 1] and its right separator is Parent.Keys[myIndex].
            var myIndex = node == null ? -1 : GetMyIndex(node);
            var keyCount = -1;
            if (node == null)
            {
                success = false;
                return success;
            }

            for (var i = 0; i < node.Keys.Length; ++i)
            {
                if (key.CompareTo(node.Keys[i]) == 0)
                {
                    // Shifting later keys down by one keeps the keys packed; the last slot is
                    // cleared because its key was copied down.
                    for (var j = i; j < node.Keys.Length - 1; ++j)
                    {
                        node.Keys[j] = node.Keys[j + 1];
                    }
                    node.Keys[node.Keys.Length - 1] = default;
                    keyCount = GetKeyCount(node);

                    // Update parent first key entry
                    if (myIndex > 0 && node.Parent.Keys[myIndex - 1] != null)
                    {
                        // The left separator equals the removed key when that key was the leaf's
                        // first, so it is replaced by the new first key. Example: parent keys
                        // [10,20] and a leaf at slot 1 holding [10,12]; deleting 10 leaves [12]
                        // and the separator becomes 12. A leaf left empty keeps the old separator.
                        if (node.Parent.Keys[myIndex - 1].CompareTo(key) == 0)
                        {
                            if (keyCount != 0)
                            {
                                node.Parent.Keys[myIndex - 1] = node.Keys[0];
                            }
                        }
                    }

                    success = true;
                    break;
                }
            }

            if (success)
            {
                KeyNode<Type> leftSibling = null;
                KeyNode<Type> rightSibling = null;

                // Fewer than two keys counts as underflow, and a sibling lends only when it has
                // more than two, so the lender keeps at least two.
                if (keyCount < 2)
                {
                    // Check siblings and parents first.
                    if (myIndex > 0 && node.Parent != null)
                    {
                        leftSibling = node.Parent.Children[myIndex - 1];
                    }

                    if (myIndex < 3)
                    {
                        rightSibling = node.Parent.Children[myIndex + 1];
                    }

                    if (leftSibling != null)
                    {
                        var leftSiblingKeyCount = GetKeyCount(leftSibling);
                        // Borrows from the left: the sibling's largest key moves to the front of
                        // this leaf and becomes the separator. Example: left [3,5,7] and this leaf
                        // [12] give left [3,5], this leaf [7,12] and separator 7.
                        if (leftSiblingKeyCount > 2)
                        {
                            var largestValue = leftSibling.Keys[leftSiblingKeyCount - 1];

                            leftSibling.Keys[leftSiblingKeyCount - 1] = default;
                            node.Parent.Keys[myIndex - 1] = largestValue;

                            // Shifts keys right by one from keyCount down to free slot 0; keyCount
                            // is below 2, so slot keyCount lies inside the four slots.
                            for (var i = keyCount; i > 0; --i)
                            {
                                node.Keys[i] = node.Keys[i - 1];
                            }
                            node.Keys[0] = largestValue;

                            return success;
                        }
                    }

                    if (rightSibling != null)
                    {
                        var rightSiblingKeyCount = GetKeyCount(rightSibling);
                        // Borrows from the right: the sibling's first key is appended here and its
                        // next key becomes the right separator. Example: this leaf [12] and right
                        // [20,25,30] give this leaf [12,20], right [25,30] and
                        // Parent.Keys[myIndex] 25.
                        if (rightSiblingKeyCount > 2)
                        {
                            var largestValue = rightSibling.Keys[0];
                            node.Keys[keyCount] = largestValue;
                            for (var i = 0; i < rightSiblingKeyCount - 1; ++i)
                            {
                                rightSibling.Keys[i] = rightSibling.Keys[i + 1];
                            }

                            rightSibling.Keys[rightSiblingKeyCount - 1] = default;
                            node.Parent.Keys[myIndex] = rightSibling.Keys[0];

                            return success;
                        }
                    }

                    // We must merge.
                    if (leftSibling != null)
                    {
                        // This leaf's keys are appended after the left sibling's. They fit,
                        // because the left sibling had at most two keys, having failed the borrow
                        // test, and this leaf has at most one.
                        var leftSiblingKeyCount = GetKeyCount(leftSibling);
                        for (var i = 0; i < keyCount; ++i)
                        {
                            leftSibling.Keys[leftSiblingKeyCount + i] = node.Keys[i];
                        }

                        // Fix Parent 
                        for (var i = myIndex; i < node.Keys.Length; ++i)
                        {
                            // Removes separator myIndex - 1 and this leaf's child slot by shifting
                            // both arrays left. Example: keys [10,20,30] with children A,B,C,D and
                            // leaf B at slot 1 give keys [20,30] with children A,C,D.
                            node.Parent.Keys[i - 1] = node.Parent.Keys[i];
                            node.Parent.Children[i] = node.Parent.Children[i + 1];
                        }
                        node.Parent.Keys[node.Keys.Length - 1] = default;
                        node.Parent.Children[node.Keys.Length] = null;

                        var parentKeyCount = GetKeyCount(node.Parent);
                        // A parent left with no keys has a single child, so it is rebalanced as an
                        // internal node.
                        if (parentKeyCount <= 0)
                        {
                            FixInternal(node.Parent);
                        }
                    }
                    else if (rightSibling != null)
                    {
                        // The right sibling had at most two keys, so its keys fit after this
                        // leaf's. The parent then drops separator Keys[myIndex] and child slot
                        // myIndex + 1, which held the right sibling.
                        var rightSiblingKeyCount = GetKeyCount(rightSibling);
                        for (var i = 0; i < rightSiblingKeyCount; ++i)
                        {
                            node.Keys[keyCount + i] = rightSibling.Keys[i];
                        }

                        // Fix Parent 
                        for (var i = myIndex; i < node.Parent.Keys.Length - 1; ++i)
                        {
                            node.Parent.Keys[i] = node.Parent.Keys[i + 1];
                            node.Parent.Children[i + 1] = node.Parent.Children[i + 2];
                        }
                        node.Parent.Keys[node.Keys.Length - 1] = default;
                        node.Parent.Children[node.Keys.Length] = null;

                        var parentKeyCount = GetKeyCount(node.Parent);
                        if (parentKeyCount <= 0)
                        {
                            FixInternal(node.Parent);
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Repairs an internal node left with too few keys, and returns false when the node has no
        /// parent. It first looks for a sibling whose keys, together with this node's keys and the
        /// separator between them, fit in four. If one is found, it merges when the parent keeps
        /// more than one key or is the root. Otherwise it rotates a key through the parent from a
        /// sibling holding more than one key, trying left first. If neither works, it repairs the
        /// parent and then tries this node again.
        /// </summary>
        private bool FixInternal(KeyNode<Type> node)
        {
            var myIndex = GetMyIndex(node);
            KeyNode<Type> leftSibling = null;
            KeyNode<Type> rightSibling = null;
            var firstAvailableIndex = -1;
            var mySize = 0;

            if (node.Parent == null)
            {
                return false;
            }

            mySize = GetKeyCount(node);

            // A fitting left sibling makes this node the right half of the pair, with separator
            // Parent.Keys[myIndex - 1].
            if (myIndex > 0)
            {
                leftSibling = node.Parent.Children[myIndex - 1];
                if (leftSibling != null && mySize + GetKeyCount(leftSibling) + 1 <= 4)
                {
                    rightSibling = node;
                    firstAvailableIndex = myIndex - 1;
                }
                else
                {
                    leftSibling = null;
                }
            }

            // The right sibling is tried only when the left one does not fit; this node is then
            // the left half, with separator Parent.Keys[myIndex].
            if (leftSibling == null && rightSibling == null && myIndex < 3)
            {
                rightSibling = node.Parent.Children[myIndex + 1];
                if (rightSibling != null && mySize + GetKeyCount(rightSibling) + 1 <= 4)
                {
                    leftSibling = node;
                    firstAvailableIndex = myIndex;
                }
                else
                {
                    rightSibling = null;
                }
            }

            var parentKeyCount = GetKeyCount(node.Parent);

            if (leftSibling != null && rightSibling != null)
            {
                // Merge if the parent keeps a key or is the root
                if (parentKeyCount > 1 || node.Parent.Parent == null)
                {
                    // The separator comes down after the left half's keys, and the right half's
                    // first child is placed after it. Each of the right half's keys then follows
                    // with the child to its right. Example: left [10] with children a,b, a right
                    // half with no keys and child c, and separator 20 give left [10,20] with
                    // children a,b,c.
                    var leftSiblingKeyCount = GetKeyCount(leftSibling);
                    leftSibling.Keys[leftSiblingKeyCount] = node.Parent.Keys[firstAvailableIndex];

                    var rightSiblingKeyCount = GetKeyCount(rightSibling);
                    leftSibling.Children[leftSiblingKeyCount + 1] = rightSibling.Children[0];
                    leftSibling.Children[leftSiblingKeyCount + 1].Parent = leftSibling;

                    for (var i = leftSiblingKeyCount + 1; i < rightSiblingKeyCount + 1 + leftSiblingKeyCount; ++i)
                    {
                        leftSibling.Keys[i] = rightSibling.Keys[i - leftSiblingKeyCount - 1];
                        leftSibling.Children[i + 1] = rightSibling.Children[i - leftSiblingKeyCount - 1 + 1];
                        leftSibling.Children[i + 1].Parent = leftSibling;
                    }

                    // Fix Parent 
                    for (var i = firstAvailableIndex; i < node.Parent.Keys.Length - 1; ++i)
                    {
                        // Removes the separator that came down and the right half's slot, closing
                        // the gap the same way DeleteKey does.
                        node.Parent.Keys[i] = node.Parent.Keys[i + 1];
                        node.Parent.Children[i + 1] = node.Parent.Children[i + 2];
                    }
                    node.Parent.Keys[node.Keys.Length - 1] = default;
                    node.Parent.Children[node.Keys.Length] = null;

                    // Clear right Sibling and root++
                    rightSibling.Parent = null;
                    rightSibling = null;

                    // A root left with no keys is replaced by the merged node, which lowers the
                    // tree by one level.
                    if (GetKeyCount(leftSibling.Parent) == 0 && leftSibling.Parent.Parent == null)
                    {
                        _root = leftSibling;
                        _root.Parent = null;
                    }

                    return true;
                }
            }

            var leftSiblingTRY2KeyCount = -1;
            var rightSiblingTRY2KeyCount = -1;
            var success = false;

            // The rotations read both siblings again, because the merge step may have set them to
            // null.
            if (myIndex > 0)
            {
                leftSibling = node.Parent.Children[myIndex - 1];
                leftSiblingTRY2KeyCount = GetKeyCount(leftSibling);
            }

            if (myIndex < 3 && node.Parent.Children[myIndex + 1] != null)
            {
                rightSibling = node.Parent.Children[myIndex + 1];
                rightSiblingTRY2KeyCount = GetKeyCount(rightSibling);
            }

            // Rotate right. The parent's separator comes down to the front of node with the left
            // sibling's last child, and the left sibling's largest key goes up as the separator.
            if (leftSiblingTRY2KeyCount > 1)
            {
                var largestValue = leftSibling.Keys[leftSiblingTRY2KeyCount - 1];
                var recycleChild = leftSibling.Children[leftSiblingTRY2KeyCount];
                leftSibling.Keys[leftSiblingTRY2KeyCount - 1] = default;
                leftSibling.Children[leftSiblingTRY2KeyCount] = null;

                // Every child and key moves right by one, starting with the last child, which
                // frees Keys[0] and Children[0]. Example: left [5,8] with children p,q,r, this
                // node with no keys and child s, and separator 10 give this node [10] with
                // children r,s, left [5] with p,q, and separator 8.
                node.Children[mySize + 1] = node.Children[mySize];
                for (var i = mySize; i > 0; --i)
                {
                    node.Children[i] = node.Children[i - 1];
                    node.Keys[i] = node.Keys[i - 1];
                }
                node.Keys[0] = node.Parent.Keys[myIndex - 1];
                node.Parent.Keys[myIndex - 1] = largestValue;
                node.Children[0] = recycleChild;
                recycleChild.Parent = node;
                success = true;
            }

            // Rotate left. The parent's separator comes down to the end of node with the right
            // sibling's first child, and the right sibling's first key goes up as the separator.
            if (!success && rightSiblingTRY2KeyCount > 1)
            {
                // Example: this node with no keys and child s, separator 20, and right [30,40]
                // with children t,u,v give this node [20] with children s,t, right [40] with u,v,
                // and separator 30.
                var smallestValue = rightSibling.Keys[0];
                var recycleChild = rightSibling.Children[0];
                // Array.Copy handles the overlapping shift left by one; the last slots are then
                // cleared because their contents were copied down.
                Array.Copy(rightSibling.Keys, 1, rightSibling.Keys, 0, rightSibling.Keys.Length - 1);
                Array.Copy(rightSibling.Children, 1, rightSibling.Children, 0, rightSibling.Children.Length - 1);
                rightSibling.Keys[rightSibling.Keys.Length - 1] = default;
                rightSibling.Children[rightSibling.Children.Length - 1] = null;

                node.Keys[mySize] = node.Parent.Keys[myIndex];
                node.Parent.Keys[myIndex] = smallestValue;
                node.Children[mySize + 1] = recycleChild;
                recycleChild.Parent = node;

                success = true;
            }

            // With no sibling to merge with or borrow from, the parent is repaired first, which
            // can change this node's siblings, and then this node is tried again.
            if (!success)
            {
                FixInternal(node.Parent);
                success = FixInternal(node);
            }

            return success;
        }

        /// <summary>
        /// Merges node with a sibling using the same steps as FixInternal's merge, but without its
        /// check on the parent's key count. It returns false when there is no parent or when no
        /// sibling fits in four keys with the separator. A parent left with no keys is then
        /// replaced by the merged node as root; otherwise the parent goes to FixInternal.
        /// </summary>
        bool MergeKeyNodes(KeyNode<Type> node)
        {
            var myIndex = GetMyIndex(node);
            KeyNode<Type> leftSibling = null;
            KeyNode<Type> rightSibling = null;
            var firstAvailableIndex = -1;
            var mySize = 0;

            if (node.Parent == null)
            {
                return false;
            }

            mySize = GetKeyCount(node);

            if (myIndex > 0)
            {
                leftSibling = node.Parent.Children[myIndex - 1];
                if (leftSibling != null && mySize + GetKeyCount(leftSibling) + 1 <= 4)
                {
                    rightSibling = node;
                    firstAvailableIndex = myIndex - 1;
                }
                else
                {
                    leftSibling = null;
                }
            }

            if (leftSibling == null && rightSibling == null && myIndex < 3)
            {
                rightSibling = node.Parent.Children[myIndex + 1];
                if (rightSibling != null && mySize + GetKeyCount(rightSibling) + 1 <= 4)
                {
                    leftSibling = node;
                    firstAvailableIndex = myIndex;
                }
                else
                {
                    rightSibling = null;
                }
            }

            if (leftSibling == null || rightSibling == null)
            {
                return false;
            }

            var leftSiblingKeyCount = GetKeyCount(leftSibling);

            leftSibling.Keys[leftSiblingKeyCount] = node.Parent.Keys[firstAvailableIndex];

            var rightSiblingKeyCount = GetKeyCount(rightSibling);

            leftSibling.Children[leftSiblingKeyCount + 1] = rightSibling.Children[0];
            leftSibling.Children[leftSiblingKeyCount + 1].Parent = leftSibling;

            var adjust = leftSiblingKeyCount + 1;
            // Runs once per key of the right half, copying that key and the child to its right
            // into the slots after the separator.
            for (var i = adjust; i < rightSiblingKeyCount + 1 + leftSiblingKeyCount; ++i)
            {
                leftSibling.Keys[i] = rightSibling.Keys[i - leftSiblingKeyCount - 1];
                leftSibling.Children[i + 1] = rightSibling.Children[i - leftSiblingKeyCount - 1 + 1];
                leftSibling.Children[i + 1].Parent = leftSibling;
            }

            // Fix Parent 
            for (var i = firstAvailableIndex; i < node.Parent.Keys.Length - 1; ++i)
            {
                node.Parent.Keys[i] = node.Parent.Keys[i + 1];
                node.Parent.Children[i + 1] = node.Parent.Children[i + 2];
            }
            node.Parent.Keys[node.Keys.Length - 1] = default;
            node.Parent.Children[node.Keys.Length] = null;

            // Clear right Sibling and root++
            rightSibling.Parent = null;
            rightSibling = null;

            var parentKeyCnt = GetKeyCount(leftSibling.Parent);
            if (parentKeyCnt == 0)
            {
                _root = leftSibling;
                leftSibling.Parent = null;
                return true;
            }

            return FixInternal(leftSibling.Parent);
        }

        /// <summary>
        /// Rebuilds the level below node's parent when the parent's key count differs from the
        /// number of gathered values divided by four and rounded up. It then merges node with a
        /// sibling as MergeKeyNodes does. When the counts match, only the last line runs.
        /// </summary>
        private bool FixAfterMergeFailure(KeyNode<Type> node)
        {
            var parent = node.Parent;
            if (parent != null)
            {
                // parentValues gathers the parent's keys and its children's keys in walk order.
                // childNodes gathers those children's own children: the first child, then one for
                // each stored key.
                var parentValues = new System.Collections.Generic.List<Type>();
                var childNodes = new System.Collections.Generic.List<KeyNode<Type>>();
                var mainNodeKeyCount = 0;
                var finalNodeKeyCount = 0;
                for (var i = 0; i < parent.Keys.Length; ++i)
                {
                    if (i == 0)
                    {
                        for (var j = 0; j < parent.Children[0].Keys.Length; ++j)
                        {
                            if (j == 0)
                            {
                                childNodes.Add(parent.Children[0].Children[0]);
                            }

                            if (parent.Children[0].Keys[j] != null)
                            {
                                parentValues.Add(parent.Children[0].Keys[j]);
                                childNodes.Add(parent.Children[0].Children[j]);
                            }
                        }
                    }

                    if (parent.Keys[i] == null)
                    {
                        break;
                    }

                    mainNodeKeyCount += 1;
                    parentValues.Add(parent.Keys[i]);

                    for (var j = 0; j < parent.Children[i].Keys.Length; ++j)
                    {
                        if (j == 0)
                        {
                            childNodes.Add(parent.Children[i].Children[0]);
                        }

                        if (parent.Children[i].Keys[j] != null)
                        {
                            parentValues.Add(parent.Children[i].Keys[j]);
                            childNodes.Add(parent.Children[i].Children[j]);
                        }
                    }
                }

                // Rounds up: 9 values give 9 / 4 + 1 = 3, while 8 give exactly 2.
                finalNodeKeyCount = parentValues.Count % 4 == 0 ? parentValues.Count / 4 : parentValues.Count / 4 + 1;

                if (finalNodeKeyCount != mainNodeKeyCount)
                {
                    // Adjust my children

                    parent.Children[0].Parent = null;
                    parent.Children[0] = null;

                    for(var i = 0; i < 4; ++i)
                    {
                        if (parent.Keys[i] != null)
                        {
                            parent.Children[i + 1].Parent = null;
                            parent.Children[i + 1] = null;
                            parent.Keys[i] = default;
                        }
                    }

                    // This internal node takes up to the first four gathered values, with
                    // childNodes[0] before them and one child after each.
                    var firstNewChild = new KeyNode<Type>(false);
                    firstNewChild.Children[0] = childNodes[0];

                    for (var i = 0; i < 4; ++i)
                    {
                        if (i < parentValues.Count)
                        {
                            firstNewChild.Keys[i] = parentValues[i];
                            firstNewChild.Children[i + 1] = childNodes[i + 1];
                        }
                        else
                        {
                            firstNewChild.Keys[i] = default;
                            firstNewChild.Children[i + 1] = null;
                        }
                    }

                    parent.Children[0] = firstNewChild;

                    // Adjust parents children and keys
                    for (var i = 0; i < finalNodeKeyCount; ++i)
                    {
                        // Separator i is taken from every fourth gathered value, at indexes 4, 8
                        // and so on.
                        parent.Keys[i] = parentValues[(1 + i) * 4];

                        var newNode = new KeyNode<Type>(true);

                        // Leaf i takes gathered values starting at index i * 5, and slots past the
                        // end of the list are left blank.
                        for (var j = 0; j < 5; ++j)
                        {
                            if (i * 5 + j < parentValues.Count)
                            {
                                newNode.Keys[j] = parentValues[i * 5 + j];
                            }
                            else
                            {
                                newNode.Keys[j] = default;
                            }
                        }

                        newNode.Parent = parent;
                        parent.Children[i] = newNode;

                        if (i > 0)
                        {
                            // For every leaf after the first, the separator on its left is reset
                            // to that leaf's first key, replacing the value set above.
                            parent.Keys[i - 1] = parent.Children[i].Keys[0];
                        }
                    }

                    for (var i = 0; i < parent.Children[0].Keys.Length; ++i)
                    {
                        if (parent.Children[0].Keys[i] == null)
                        {
                            break;
                        }

                        parentValues.Add(parent.Children[0].Keys[i]);
                    }

                    // Fix Merge Failure
                    var myIndex = GetMyIndex(node);
                    KeyNode<Type> leftSibling = null;
                    KeyNode<Type> rightSibling = null;
                    var firstAvailableIndex = -1;
                    var mySize = 0;

                    if (node.Parent == null)
                    {
                        return false;
                    }

                    mySize = GetKeyCount(node);

                    if (myIndex > 0)
                    {
                        leftSibling = node.Parent.Children[myIndex - 1];
                        if (leftSibling != null && mySize + GetKeyCount(leftSibling) + 1 <= 4)
                        {
                            rightSibling = node;
                            firstAvailableIndex = myIndex - 1;
                        }
                        else
                        {
                            leftSibling = null;
                        }
                    }

                    if (leftSibling == null && rightSibling == null && myIndex < 3)
                    {
                        rightSibling = node.Parent.Children[myIndex + 1];
                        if (rightSibling != null && mySize + GetKeyCount(rightSibling) + 1 <= 4)
                        {
                            leftSibling = node;
                            firstAvailableIndex = myIndex;
                        }
                        else
                        {
                            rightSibling = null;
                        }
                    }

                    if (leftSibling == null || rightSibling == null)
                    {
                        return false;
                    }

                    var leftSiblingKeyCount = GetKeyCount(leftSibling);

                    leftSibling.Keys[leftSiblingKeyCount] = node.Parent.Keys[firstAvailableIndex];

                    var rightSiblingKeyCount = GetKeyCount(rightSibling);

                    leftSibling.Children[leftSiblingKeyCount + 1] = rightSibling.Children[0];
                    leftSibling.Children[leftSiblingKeyCount + 1].Parent = leftSibling;

                    var adjust = leftSiblingKeyCount + 1;
                    for (var i = adjust; i < rightSiblingKeyCount + 1 + leftSiblingKeyCount; ++i)
                    {
                        leftSibling.Keys[i] = rightSibling.Keys[i - leftSiblingKeyCount - 1];
                        leftSibling.Children[i + 1] = rightSibling.Children[i - leftSiblingKeyCount - 1 + 1];
                        leftSibling.Children[i + 1].Parent = leftSibling;
                    }

                    // Fix Parent 
                    for (var i = firstAvailableIndex; i < node.Parent.Keys.Length - 1; ++i)
                    {
                        node.Parent.Keys[i] = node.Parent.Keys[i + 1];
                        node.Parent.Children[i + 1] = node.Parent.Children[i + 2];
                    }
                    node.Parent.Keys[node.Keys.Length - 1] = default;
                    node.Parent.Children[node.Keys.Length] = null;

                    // Clear right Sibling and root++
                    rightSibling.Parent = null;
                    rightSibling = null;

                    var parentKeyCnt = GetKeyCount(leftSibling.Parent);
                    if (parentKeyCnt == 0)
                    {
                        _root = leftSibling;
                        leftSibling.Parent = null;
                        return true;
                    }
                }
            }

            // Reached when the counts match or when the merge left the parent with keys.
            return this.FixInternal(node.Parent);
        }

        /// <summary>
        /// Finds node's slot by comparing references across all five of the parent's Children. It
        /// returns -1 for a node with no parent or one not found there.
        /// </summary>
        int GetMyIndex(KeyNode<Type> node)
        {
            if (node.Parent == null)
            {
                return -1;
            }

            for (var i = 0; i <= 4; ++i)
            {
                if (node.Parent.Children[i] == node)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
