/*
 * Builds a small project tree and runs three Office operations on copies of two template files in
 * an output folder. The copies are made first, and each later step works on the copied file whose
 * path it is given. report.xlsx is exported from the graph, then the same file gets the project's
 * owner written back at B2, and sign.docx gets a name and today's date. Settings travel as
 * BritezaObject property bags built by Obj, and the tree as nodes whose parent and children links
 * Node fills in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Briteza.Base.Object;
using Briteza.Integration.Office;

namespace OfficeExample
{
    /// <summary>
    /// 平台一侧：建图与配置，导出报表、反写单元格、签名文档，打印写出的文件
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Reads the trailing strings in pairs as property name then value, and drops an odd last
        /// string: ("Part", "name", "x", "y") sets only name=x.
        /// </summary>
        private static BritezaObject Obj(string _strType, params string[] _arrProp)
        {
            BritezaObject obj = new BritezaObject { type = _strType };
            for (int i = 0; i + 1 < _arrProp.Length; i += 2)
            {
                obj.SetPropVal(_arrProp[i], _arrProp[i + 1]);
            }
            return obj;
        }

        /// <summary>
        /// Sets each child's parent as well as adding it to children, so the tree can be walked
        /// both ways. The root is given a null relation.
        /// </summary>
        private static BritezaGraphNode Node(BritezaObject _entity, BritezaLink _relation, params BritezaGraphNode[] _arrChild)
        {
            BritezaGraphNode node = new BritezaGraphNode { entity = _entity, relation = _relation };
            foreach (BritezaGraphNode child in _arrChild)
            {
                child.parent = node;
                node.children.Add(child);
            }
            return node;
        }

        /// <summary>
        /// Uses the same string for type and lType. The quantity is kept under count, which the
        /// report's third column reads through propName count and className Uses.
        /// </summary>
        private static BritezaLink Link(string _strType, string _strCount)
        {
            BritezaLink link = new BritezaLink { type = _strType, lType = _strType };
            link.SetPropVal("count", _strCount);
            return link;
        }

        private static void Main(string[] args)
        {
            // Uses the first argument as the output folder, or else OfficeExample under the temp
            // path. CreateDirectory also returns a folder that already exists.
            string strOutDir = Directory.CreateDirectory(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "OfficeExample")).FullName;
            string strReport = Path.Combine(strOutDir, "report.xlsx");
            string strDoc = Path.Combine(strOutDir, "sign.docx");
            // Copies with overwrite, so each run starts from the templates next to the program.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template.xlsx"), strReport, true);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sign.docx"), strDoc, true);

            // 项目下两个部件，第一个部件下还有一个部件
            BritezaGraphNode root = Node(Obj("Project", "name", "示例项目", "owner", "李工"), null,
                Node(Obj("Part", "name", "底座"), Link("Uses", "2"),
                    Node(Obj("Part", "name", "螺栓"), Link("Uses", "8"))),
                Node(Obj("Part", "name", "盖板"), Link("Uses", "1")));
            BritezaGraph graph = new BritezaGraph();
            graph.roots.Add(root);

            // Passes only string settings: the export options, one entry tying cell B1 to name,
            // and one entry per column with its letter and header, plus the property for B and C
            // and the class for C.
            ExcelReportHelper_NPOI.GraphExportExcel(graph, null, strReport,
                Obj("", "beginrow", "5", "counterType", "1"),
                new[] { Obj("", "colName", "B1", "propName", "name") },
                new[]
                {
                    Obj("", "colName", "A", "DisplayName", "序号"),
                    Obj("", "colName", "B", "DisplayName", "名称", "propName", "name"),
                    Obj("", "colName", "C", "DisplayName", "数量", "propName", "count", "className", "Uses"),
                });
            Console.WriteLine("报表: " + strReport);

            // The dictionary key is the report file, and its list holds the root node. The one
            // setting names class Project, property owner and cell B2.
            new ExcelHelper().Write(new Dictionary<string, IList<BritezaGraphNode>> { { strReport, new[] { root } } },
                new[] { Obj("", "MatchClass", "Project", "MatchProp", "owner", "WriteLocation", "B2") });
            Console.WriteLine("反写: " + strReport + " (B2)");

            new WordHelper().Signature(new Dictionary<string, IList<BritezaObject>>
            {
                { strDoc, new[] { Obj("", "NameLocation", "author", "TimeLocation", "date", "SignContent", "张三", "TimeContent", DateTime.Today.ToString("yyyy-MM-dd")) } }
            });
            Console.WriteLine("签名: " + strDoc);
        }
    }
}
