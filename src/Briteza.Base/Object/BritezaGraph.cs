/*
 * Holds object trees: each node has an entity, the relation to its parent, the parent itself and
 * its children, and a graph is a list of roots. Parent and children are separate fields, so
 * whoever builds a tree must set both.
 */
using System.Collections.Generic;

namespace Briteza.Base.Object
{
    /// <summary>
    /// 对象树结点：实体、与父结点的关系（根结点为空）、子结点
    /// </summary>
    public class BritezaGraphNode
    {
        public BritezaObject entity;
        public BritezaLink relation;
        public BritezaGraphNode parent;
        public List<BritezaGraphNode> children = new List<BritezaGraphNode>();

        public BritezaGraphNode()
        {
        }

        /// <summary>
        /// 同一实体与关系的新结点（不带子结点）
        /// </summary>
        public BritezaGraphNode(BritezaGraphNode _node)
        {
            // Copies only the two references: the copy has a null parent and no children, and it
            // shares the entity and relation objects with the source node.
            entity = _node.entity;
            relation = _node.relation;
        }

        /// <summary>
        /// 下面所有结点，每个结点排在它的子结点之前
        /// </summary>
        public IList<BritezaGraphNode> GetAllChildNodes()
        {
            // Walks depth-first, with each node before its children. For children A (holding A1)
            // and B, the list is A, A1, B, and the node itself is not in it.
            List<BritezaGraphNode> lstNode = new List<BritezaGraphNode>();
            foreach (BritezaGraphNode child in children)
            {
                lstNode.Add(child);
                lstNode.AddRange(child.GetAllChildNodes());
            }
            return lstNode;
        }

        /// <summary>
        /// 父结点，根结点为空
        /// </summary>
        public BritezaGraphNode GetParentObjLink()
        {
            return parent;
        }
    }

    /// <summary>
    /// 对象图
    /// </summary>
    public class BritezaGraph
    {
        public List<BritezaGraphNode> roots = new List<BritezaGraphNode>();
    }
}
