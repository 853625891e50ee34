/*
 * Decides how a tree of JsonNode objects is laid out as table headers and rows. Each node lazily
 * caches facts about itself: depth, root, ancestors, whether it is an expanded array item, whether
 * its key goes on rows, and its header prefix. Questions about every node at a given (depth, path)
 * are answered by scanning RootNode.AllChildren once and storing the result in dictionaries on the
 * root, so every node shares one set of caches. Nothing here clears those caches, so the tree and
 * its settings must not change after the first property is read. ThisPrefix combines most of the
 * other decisions to pick the header fragment for a node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.IO;
using ClosedXML.Excel;
using System.Data;
using System.Web;
using System.Text.Json;
using System.Runtime.CompilerServices;
using static JsonNode;

partial class JsonNode
{
    /// <summary>
    /// Plain result holder with public fields and no behaviour.
    /// </summary>
    public class CSVToJSONResponse
    {
        public string Error, Json;
        public long InputSizeInBytes;
        public string fileId;
        public bool zipped;
    }

    static Type keyValuePairType = typeof(KeyValuePair<,>);
    static Type dictionaryType = typeof(Dictionary<,>);
    public static Type arrayListType = typeof(List<object>);
    public static Type objectArrayType = typeof(Object[]);

    /// <summary>
    /// Kept as object, so comparing with == is reference equality; this still works because typeof
    /// returns one Type instance per type.
    /// </summary>
    public static object stringType = typeof(String);
    public static object intType = typeof(Int32);
    public static object decimalType = typeof(Decimal);
    public static object floatType = typeof(Single);
    public static object doubleType = typeof(Double);
    public static object boolType = typeof(Boolean);
    public static object bigintType = typeof(Int64);
    public static object intsmallType = typeof(Int16);

    public static object dateType = typeof(DateTime);

    /// <summary>
    /// Memoised on the root per (depth, own Path). Keeps only non-root key-value or primitive nodes
    /// that are not expanded array items. Tuple keys compare by value, so a fresh Tuple.Create
    /// finds the stored entry, and the ContainsKey check stops Add from throwing on a repeat.
    /// </summary>
    private List<JsonNode> GetNodesByDepthFromRoot(int depth, string path)
    {
        List<JsonNode> nodes = new List<JsonNode>();

        if (RootNode.nodesByDepthFromRoot.ContainsKey(Tuple.Create(depth, path)))
        {
            nodes = RootNode.nodesByDepthFromRoot[Tuple.Create(depth, path)];
        }
        else
        {
            nodes = RootNode.AllChildren.Where(c => c.DepthFromRoot == depth && c.Path == path && c.parent != null && ((c.IsKeyValuePair || c.IsPrimitive) && !c.ExpandedEnumerableItem)).ToList();
            RootNode.nodesByDepthFromRoot.Add(Tuple.Create(depth, path), nodes);
        }

        return nodes;
    }

    /// <summary>
    /// Memoised per depth. Returns parentPath + key strings (joined with no separator) whose keys
    /// should stay in column headers.
    /// </summary>
    private List<string> GetPathsWhereKeysShouldRemainInHeaderFromRoot(int depth)
    {
        List<string> pathsWhereKeysShouldRemainInHeader = new List<string>();

        if (RootNode.pathsWhereKeysShouldRemainInHeaderFromRoot.ContainsKey(depth))
        {
            pathsWhereKeysShouldRemainInHeader = RootNode.pathsWhereKeysShouldRemainInHeaderFromRoot[depth];
        }
        else
        {
            var nodesWithSimilarLevel = RootNode.AllChildren.Where(c => c.DepthFromRoot == depth && c.IsKeyValuePair);

            var parentsOfNodesWithSimilarLevel = nodesWithSimilarLevel.Select(n => n.parent).Distinct();

            // Number of distinct parent nodes per parent path at this depth. This is the
            // denominator for the 25% test below.
            var pathCounts = parentsOfNodesWithSimilarLevel.GroupBy(p => p.Path)
                .Select(grp => new { path = grp.Key, quantity = grp.Count() })
                .ToDictionary(c => c.path, e => e.quantity);

            // A (parent path, key) group is kept when it has more than one node and appears under
            // more than a quarter of the parents. For example, a key under 3 of 8 parents at path
            // "a" gives 0.375 and is kept; under 2 of 8 it gives exactly 0.25 and is dropped.
            var keyValuePairsOfCommonPaths =
                nodesWithSimilarLevel.GroupBy(c => new { parentPath = c.parent.Path, DataConvertedKey = c.KeyValueKey })
                .Where(grp =>
                grp.Count() > 1 &&
                (pathCounts.ContainsKey(grp.Key.parentPath) && (Convert.ToDecimal(grp.Count()) / Convert.ToDecimal(pathCounts[grp.Key.parentPath])) > 0.25m)
                )
                .Distinct();



            pathsWhereKeysShouldRemainInHeader = keyValuePairsOfCommonPaths.Select(grp => grp.Key.parentPath + grp.Key.DataConvertedKey).ToList();

            // Nodes from kept groups are removed by identity, so only keys that failed the
            // frequency test reach the second pass.
            var nodesWithSimilarLevelExceptCommonPaths = nodesWithSimilarLevel.Except(keyValuePairsOfCommonPaths.SelectMany(grp => grp)).Distinct();

            // Reading Children[0] assumes every key-value node has at least one child. For each
            // parent path, itemCount holds the distinct-character count of each key. The path is
            // kept when those counts take fewer than 10 distinct values.
            var parentPathsKeepingPrimitiveKeys = nodesWithSimilarLevelExceptCommonPaths.Where(c => c.Children[0].IsPrimitive)
                .GroupBy(c => c.parent.Path)
                .Select(g => new { parentPath = g.Key, itemCount = g.Select(l => l.KeyValueKey.Distinct().Count()) })
                .Where(c => c.itemCount.Distinct().Count() < 10)

                .Select(c => c.parentPath).ToArray().Distinct().ToList();


            // A remaining key is added only when its value is primitive and its parent path passed
            // the test above.
            foreach (var node in nodesWithSimilarLevelExceptCommonPaths)
            {
                var p = node.parent.Path + node.KeyValueKey;
                if (node.Children[0].IsPrimitive && parentPathsKeepingPrimitiveKeys.Contains(node.parent.Path))
                {
                    pathsWhereKeysShouldRemainInHeader.Add(p);
                }
            }


            RootNode.pathsWhereKeysShouldRemainInHeaderFromRoot.Add(depth, pathsWhereKeysShouldRemainInHeader);
        }




        return pathsWhereKeysShouldRemainInHeader;
    }

    /// <summary>
    /// Root is 0 and each child is its parent's depth plus one. The first read recurses up to the
    /// root, and later reads use the cached value.
    /// </summary>
    private int DepthFromRoot
    {
        get
        {
            if (!m_depthFromRoot.HasValue)
            {
                if (parent == null)
                {
                    m_depthFromRoot = 0;
                }
                else
                {
                    m_depthFromRoot = parent.DepthFromRoot + 1;
                }
            }

            return m_depthFromRoot.Value;
        }
    }

    /// <summary>
    /// Walks parent links to the top once and caches the result; a node that is re-parented later
    /// would keep its old root.
    /// </summary>
    public JsonNode RootNode
    {
        get
        {
            if (rootNode == null)
            {
                var r = this;

                while (r.parent != null)
                {
                    r = r.parent;
                }

                rootNode = r;
            }
            return rootNode;
        }
    }


    /// <summary>
    /// Cached. True only for a key-value node whose parent path plus key is on the list for its
    /// depth. The &amp;&amp; stops parent.Path from being read on non-key-value nodes.
    /// </summary>
    public bool AtLeastOneMatchingKeyAtSameLevel
    {
        get
        {
            if (!enoughMatchingKeysAtSameLevel.HasValue)
            {
                var pathsWhereKeysShouldRemainInHeader = GetPathsWhereKeysShouldRemainInHeaderFromRoot(DepthFromRoot);

                enoughMatchingKeysAtSameLevel = IsKeyValuePair && pathsWhereKeysShouldRemainInHeader.Contains(parent.Path + KeyValueKey);
            }

            return enoughMatchingKeysAtSameLevel.Value;
        }
    }

    /// <summary>
    /// In Optimised mode this is always empty, which makes ManyMatchingPrefixes return false and
    /// leaves every child uncounted in IDStyleDictionary. Otherwise it holds the distinct (depth,
    /// parent key) pairs of primitive descendants whose parent is a key-value pair.
    /// </summary>
    private List<Tuple<int, string>> PrimitiveChildKeys
    {
        get
        {
            if (primitiveChildKeys == null)
            {
                if (settings.Optimised)
                {
                    primitiveChildKeys = new List<Tuple<int, string>>();
                }
                else
                {
                    primitiveChildKeys = AllPrimitiveChildren.Where(c => c.parent.IsKeyValuePair).GroupBy(n => new { localDepth = n.DepthFromRoot, childKey = n.parent.KeyValueKey })
                    .Select(grp => new Tuple<int, string>(grp.Key.localDepth, grp.Key.childKey))
                    .ToList();
                }
            }

            return primitiveChildKeys;
        }
    }

    /// <summary>
    /// Compares two nodes' key sets. It is false when either set is empty or the smaller set has
    /// fewer than 3 entries. Otherwise the share of matches must exceed half: with 4 and 6 entries,
    /// 3 shared gives 0.75 (true) and 2 shared gives 0.5 (false).
    /// </summary>
    private bool ManyMatchingPrefixes(JsonNode subNode1, JsonNode subNode2)
    {
        var prefixes1 = subNode1.PrimitiveChildKeys;

        var prefixes2 = subNode2.PrimitiveChildKeys;

        var minlength = prefixes1.Count > prefixes2.Count ? prefixes2.Count : prefixes1.Count;

        if (prefixes1.Count < 1 || prefixes2.Count < 1)
        {
            return false;
        }

        // Both lists come out of a GroupBy and so hold no repeats, which makes the join count
        // equal the number of shared pairs.
        var matchingPrefixes = prefixes1.Join(prefixes2, n => new { a = n.Item1, k = n.Item2 }, n => new { a = n.Item1, k = n.Item2 }, (x, y) => x);
        var quantity = matchingPrefixes.Count();

        if (minlength < 3)
        {
            return false;
        }

        return (Convert.ToDecimal(quantity) / (Convert.ToDecimal(minlength))) > 0.5m;

    }

    /// <summary>
    /// Zero-based position among siblings. ThisPrefix turns it into a one-based, three-digit label.
    /// </summary>
    public int IndexOfEnumerable { get { return indexOfEnumerable; } set { indexOfEnumerable = value; } }



    /// <summary>
    /// Nearest ancestor that is a key-value pair or a primitive, skipping collection nodes. A
    /// separate loaded flag is needed because null is itself a valid cached answer for the root and
    /// its chain.
    /// </summary>
    public JsonNode FirstAncestorWithValue
    {
        get
        {
            if (!firstAncestorWithValueLoaded)
            {
                firstAncestorWithValueLoaded = true;

                if (parent == null)
                {
                    firstAncestorWithValue = null;
                }
                else if (parent.IsKeyValuePair || parent.IsPrimitive)
                {
                    firstAncestorWithValue = parent;
                }
                else
                {
                    firstAncestorWithValue = parent.FirstAncestorWithValue;
                }
            }

            return firstAncestorWithValue;
        }
    }

    /// <summary>
    /// Ordered from parent to root. It is built from the parent's cached list, so each node's list
    /// holds its parent followed by the parent's ancestors.
    /// </summary>
    public List<JsonNode> Ancestors
    {
        get
        {
            if (ancestors == null)
            {
                ancestors = new List<JsonNode>();
                if (parent != null)
                {
                    ancestors.Add(parent);
                    ancestors.AddRange(parent.Ancestors);
                }
            }

            return ancestors;
        }
    }

    /// <summary>
    /// Not cached, so it is recomputed on every read. It excludes concatenated values and expanded
    /// items, then requires either keys written on rows or a parent that is an array list or
    /// object.
    /// </summary>
    public bool EnumerableThatExtendsDownwards
    {
        get
        {
            return
                !ConcatenatedValue
                && parent != null
                && !ExpandedEnumerableItem
                && (KeyValuePairWrittenOnRows
                || parent.typeOfStructure == TypeOfItem.ArrayList || parent.typeOfStructure == TypeOfItem.Object);
        }
    }

    /// <summary>
    /// Reading .Value on the nullable field throws if the structure type was never set.
    /// </summary>
    public TypeOfItem TypeOfStructure
    {
        get { return typeOfStructure.Value; }
    }

    public bool SomeTypeOfCollection { get { return typeOfStructure == TypeOfItem.ArrayList || typeOfStructure == TypeOfItem.Object || typeOfStructure == TypeOfItem.Dictionary; } }

    /// <summary>
    /// Cached. Four conditions must all hold. The parent must be an array list or object. Nested
    /// mode must be 1 or 2, or the parent's (depth, path) must qualify in ExpandedItemAnywhere.
    /// Some ancestor must sit under a multi-child collection or have its key written on rows.
    /// Finally, some node at the parent's (depth, path) must have more than one child.
    /// </summary>
    public bool ExpandedEnumerableItem
    {
        get
        {
            if (!expandedEnumerableItem.HasValue)
            {
                expandedEnumerableItem =
                    parent != null
                    && (parent.typeOfStructure == TypeOfItem.ArrayList || parent.typeOfStructure == TypeOfItem.Object)
                    && (
                    settings.NestedDataType == 1 ||
                    settings.NestedDataType == 2 ||
                    RootNode.ExpandedItemAnywhere(parent.DepthFromRoot, parent.path)
                    )
                    && Ancestors.Exists(a =>
                    a.parent != null
                    && (
                    a.parent.typeOfStructure == TypeOfItem.ArrayList ||
                    a.parent.typeOfStructure == TypeOfItem.Object ||
                    a.KeyValuePairWrittenOnRows
                    )
                    &&
                    a.parent.Children.Count > 1
                    )
                    && RootNode.GetNodesByDepthFromRootComprehensive(parent.DepthFromRoot, parent.path).Exists(n => n.Children.Count > 1);
            }

            return expandedEnumerableItem.Value;
        }
    }

    public int TotalEnumerableItems
    {
        get
        {
            return m_totalEnumerableItems;
        }
    }

    /// <summary>
    /// Memoised on the root. The result is true when no matching node has more primitive
    /// descendants than MaxArrayItemsOnColumns and none has an AllChildren count that differs from
    /// its Children count. An empty match list therefore gives true.
    /// </summary>
    private bool ExpandedItemAnywhere(int depth, string path)
    {
        bool expandedItem = false;

        if (RootNode.expandedItems.ContainsKey(Tuple.Create(depth, path)))
        {
            expandedItem = RootNode.expandedItems[Tuple.Create(depth, path)];
        }
        else
        {
            expandedItem = !RootNode.GetNodesByDepthFromRootComprehensive(depth, path).Exists(n => n.AllPrimitiveChildren.Count() > settings.MaxArrayItemsOnColumns || n.AllChildren.Count() != n.Children.Count());

            RootNode.expandedItems.Add(Tuple.Create(depth, path), expandedItem);
        }

        return expandedItem;
    }

    /// <summary>
    /// Memoised per (depth, path): true if any node at that depth under that parent path is
    /// primitive.
    /// </summary>
    private bool AnyPrimitivesComprehensive(int depth, string path)
    {
        bool anyPrimitives = false;

        if (RootNode.anyPrimitives.ContainsKey(Tuple.Create(depth, path)))
        {
            anyPrimitives = RootNode.anyPrimitives[Tuple.Create(depth, path)];
        }
        else
        {
            anyPrimitives = RootNode.GetNodesByDepthFromRootComprehensive(depth, path).Exists(n => n.IsPrimitive);

            RootNode.anyPrimitives.Add(Tuple.Create(depth, path), anyPrimitives);
        }

        return anyPrimitives;
    }


    /// <summary>
    /// Matches on the parent's Path instead of the node's own Path and does no type filtering.
    /// Reading c.parent assumes every node in AllChildren has a parent.
    /// </summary>
    private List<JsonNode> GetNodesByDepthFromRootComprehensive(int depth, string path)
    {
        List<JsonNode> nodes = new List<JsonNode>();

        if (RootNode.nodesByDepthFromRootComprehensive.ContainsKey(Tuple.Create(depth, path)))
        {
            nodes = RootNode.nodesByDepthFromRootComprehensive[Tuple.Create(depth, path)];
        }
        else
        {
            nodes = RootNode.AllChildren.Where(c => c.DepthFromRoot == depth && c.parent.Path == path).ToList();

            RootNode.nodesByDepthFromRootComprehensive.Add(Tuple.Create(depth, path), nodes);
        }

        return nodes;
    }

    /// <summary>
    /// Key-value nodes under the given parent path, excluding those whose only child is a
    /// primitive.
    /// </summary>
    private List<JsonNode> GetNodesByDepthFromRootSimple(int depth, string parentPath)
    {
        List<JsonNode> nodes = new List<JsonNode>();

        if (RootNode.nodesByDepthFromRootSimple.ContainsKey(Tuple.Create(depth, parentPath)))
        {
            nodes = RootNode.nodesByDepthFromRootSimple[Tuple.Create(depth, parentPath)];
        }
        else
        {
            nodes = RootNode.AllChildren.Where(c => c.DepthFromRoot == depth && c.parent.Path == parentPath && c.IsKeyValuePair && !(c.Children.Count == 1 && c.Children[0].IsPrimitive)).ToList();
            RootNode.nodesByDepthFromRootSimple.Add(Tuple.Create(depth, parentPath), nodes);
        }

        return nodes;
    }

    /// <summary>
    /// Cached. A dictionary is ID-style when more than half its children each share more than half
    /// of their primitive key pairs with some sibling. For example, 3 of 4 children qualifying
    /// gives 0.75, which is true. The check compares every child with every sibling, so the cost
    /// grows with the square of the child count.
    /// </summary>
    bool IDStyleDictionary
    {
        get
        {
            if (!idStyleDictionary.HasValue)
            {
                if (typeOfStructure == TypeOfItem.Dictionary)
                {
                    var childrenSharingKeys = 0;
                    foreach (var item in Children)
                    {
                        var sharedKeyCount = 0;

                        foreach (var prefix in item.PrimitiveChildKeys)
                        {
                            if (Children.Exists(cc => cc != item && cc.PrimitiveChildKeys.Contains(prefix)))
                            {
                                sharedKeyCount++;
                            }
                        }
                        if (item.PrimitiveChildKeys.Count > 0 && Convert.ToDecimal(sharedKeyCount) / Convert.ToDecimal(item.PrimitiveChildKeys.Count) > 0.5m)
                        {
                            childrenSharingKeys++;
                        }
                    }

                    idStyleDictionary = Children.Count > 0 && Convert.ToDecimal(childrenSharingKeys) / Convert.ToDecimal(Children.Count) > 0.5m;
                }
                else
                {
                    idStyleDictionary = false;
                }
            }

            return this.idStyleDictionary.Value;
        }
    }

    bool IsGuid(string value)
    {
        return Guid.TryParse(value, out _);
    }

    /// <summary>
    /// Each configured id is split on "__" and checked from its last segment backwards. Every
    /// segment climbs two levels, to the grandparent, and must equal either the rows marker or that
    /// node's ThisPrefix. For "a__b", "b" is tested against the grandparent and "a" against the
    /// grandparent's grandparent. Running out of ancestors, or meeting an empty or null prefix,
    /// fails that id.
    /// </summary>
    bool HeaderMatches
    {
        get
        {
            if (settings.IDsOnrows.Count == 0) { return false; }

            foreach (var id in settings.IDsOnrows)
            {
                var n = this;
                var matches = true;
                foreach (var column in id.Split(new string[] { "__" }, StringSplitOptions.None).Reverse())
                {

                    if (n.parent == null || n.parent.parent == null || n.parent.parent.ThisPrefix == null || n.parent.parent.ThisPrefix.Length == 0)
                    {
                        matches = false;
                        break;
                    }
                    n = n.parent.parent;
                    if (column == settings.ColumnNameMarkerForKeysWrittenOnRows || column == n.ThisPrefix)
                    { }
                    else
                    {
                        matches = false;
                        break;
                    }
                }

                if (matches)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The three forcing checks are not cached and are re-evaluated on every read; only the
    /// fallback is cached. Because All returns true on an empty string, an empty key counts as
    /// numeric here.
    /// </summary>
    public bool KeyValuePairWrittenOnRows
    {
        get
        {
            if (
                HeaderMatches
            || settings.LevelNumbersToAlwaysShowKeyValuesOnRows.Contains(DepthFromRoot)
            || (settings.ShowKeyValuesOnRowsIfKeyIsNumber && IsKeyValuePair && KeyValueKey.All(Char.IsDigit))
                )
            {
                return true;
            }
            else
            {
                if (!keyValuePairWrittenOnRows.HasValue)
                {
                    // && binds tighter than ||, so a GUID key alone is enough. Otherwise the node
                    // needs all of the following: nested mode other than 1 or 2, an ID-style
                    // parent, a non-primitive value or more than 20 direct primitives in the
                    // parent, and either more than one non-primitive sibling or more than one
                    // multi-child collection ancestor.
                    keyValuePairWrittenOnRows =
                    IsKeyValuePair
                    &&
                    (
                    IsGuid(KeyValueKey)
                    ||
                    settings.NestedDataType != 1 && settings.NestedDataType != 2
                    && parent.IDStyleDictionary
                    && (!Children[0].IsPrimitive || parent.DirectPrimitiveChildrenOfDictionary.Count > 20)
                    && (parent.Children.Count - parent.DirectPrimitiveChildrenOfDictionary.Count > 1 || Ancestors.Where(a => a.SomeTypeOfCollection && a.Children.Count > 1).Count() > 1)
                    );
                }

                return keyValuePairWrittenOnRows.Value;
            }
        }
    }

    /// <summary>
    /// Cached. True when the parent's non-empty path is listed in ConcatenatedColumns. In nested
    /// mode 2 it is also true when any ancestor is concatenated or the node is an expanded item, so
    /// concatenation spreads down the tree.
    /// </summary>
    public bool ConcatenatedValue
    {
        get
        {
            if (!concatenatedValue.HasValue)
            {
                concatenatedValue = (parent != null
                && parent.Path.Length > 0
                && RootNode.settings.ConcatenatedColumns.Contains(parent.Path)) ||
                (
                settings.NestedDataType == 2
                && (Ancestors.Exists(a => a.ConcatenatedValue) || ExpandedEnumerableItem
                )
                );
            }

            return concatenatedValue.Value;
        }
    }

    public string ThisPrefix
    {
        get
        {
            // The root returns an empty string without caching it. An expanded item in nested mode
            // 2 leaves the field null, so null is returned and recomputed on each read.
            if (thisPrefix == null)
            {
                if (parent == null)
                {
                    return string.Empty;
                }
                else if (ExpandedEnumerableItem)
                {
                    // level marker path
                    if (settings.NestedDataType != 2)
                    {
                        // Index 0 becomes "001" and index 11 becomes "012".
                        thisPrefix = (IndexOfEnumerable + 1).ToString("000");
                    }
                }
                else if (IsPrimitive && !
                (
                !parent.KeyValuePairWrittenOnRows &&
                (parent.typeOfStructure != TypeOfItem.ArrayList
                || parent.Children.Count != 1)
                &&
                !Ancestors.Exists(a => a.KeyValuePairWrittenOnRows && a.Path == parent.Path)
                ))
                {
                    // By De Morgan this branch is taken for a primitive when its parent is written
                    // on rows, the parent is an array list with exactly one child, or an ancestor
                    // with the parent's path is written on rows.
                    thisPrefix = settings.ColumnValueSuffixForNonKeyValue;
                }
                else if (IsPrimitive && parent.Path == string.Empty)
                {
                    thisPrefix = "####";
                }
                else if (KeyValuePairWrittenOnRows)
                {
                    thisPrefix = settings.ColumnNameMarkerForKeysWrittenOnRows;
                }
                else if (IsKeyValuePair
                && !this.RedundantBaseNode
                )
                {
                    // A key-value node with a null or empty key gets "~", so it never adds an
                    // empty header segment.
                    thisPrefix = string.IsNullOrEmpty(KeyValueKey) ? "~" : KeyValueKey;
                }
                else
                {
                    thisPrefix = string.Empty;
                }
            }

            return thisPrefix;
        }
    }


}
