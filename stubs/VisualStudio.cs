// Stand-in for Visual Studio 2010's automation object (ProgID VisualStudio.DTE.10.0). It answers only
// the calls that Installer makes, and keeps the toolbox in toolbox.txt in the current directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Services;
using EnvDTE;

namespace Stubs
{
    [ProgId("VisualStudio.DTE.10.0"), Ide]
    public class VisualStudio : ContextBoundObject
    {
    }

    // Makes each new VisualStudio as a proxy over the toolbox read from the file.
    class Ide : ProxyAttribute
    {
        const string Toolbox = "toolbox.txt";
        readonly List<string> tabs = new List<string>();
        readonly List<string[]> items = new List<string[]>();
        string project;

        public override MarshalByRefObject CreateInstance(Type type)
        {
            string[][] lines = File.Exists(Toolbox) ? File.ReadAllLines(Toolbox).Select(l => l.Split('\t')).ToArray() : new string[0][];
            tabs.AddRange(lines.Select(l => l[0]).Distinct());
            items.AddRange(lines.Where(l => l.Length == 3));
            object toolbox = new Com((m, a) => m switch
            {
                "get_ToolBoxTabs" => new Com((m, a) => m switch
                {
                    "GetEnumerator" => tabs.Select(Tab).ToArray().GetEnumerator(),
                    "Add" => Tab(Save(Added(tabs, (string)a[0]))),
                    _ => No(m)
                }).Proxy,
                _ => No(m)
            }).Proxy;
            object window = new Com((m, a) => m == "get_Object" ? toolbox : No(m)).Proxy;
            object windows = new Com((m, a) => m == "Item" && (string)a[0] == Constants.vsWindowKindToolbox ? window : No(m)).Proxy;
            object solution = new Com((m, a) => m switch
            {
                "GetProjectTemplate" => Path.Combine((string)a[1], (string)a[0]),
                "AddFromTemplate" => Open((string)a[2]),
                "Close" => Open(null),
                _ => No(m)
            }).Proxy;
            return new Com((m, a) => m switch
            {
                "get_Windows" => windows,
                "get_Solution" => solution,
                _ => No(m)
            }).Proxy as MarshalByRefObject;
        }

        object Tab(string name)
        {
            // Activate does nothing in this stub, while in Visual Studio it makes the tab the
            // active one. The items' Add keeps only the tab, name and path and ignores the format
            // argument, which Visual Studio uses to decide how to read the data.
            return new Com((m, a) => m switch
            {
                "get_Name" => name,
                "Activate" => null,
                "get_ToolBoxItems" => new Com((m, a) => m switch
                {
                    "GetEnumerator" => items.Where(i => i[0] == name).Select(Item).ToArray().GetEnumerator(),
                    // Only a designer of an open project takes a .NET component.
                    "Add" when project == null => throw new InvalidOperationException("No project is open."),
                    "Add" => Item(Save(Added(items, new[] { name, (string)a[0], (string)a[1] }))),
                    _ => No(m)
                }).Proxy,
                _ => No(m)
            }).Proxy;
        }

        object Item(string[] item)
        {
            return new Com((m, a) => m switch
            {
                "get_Name" => item[1],
                "Delete" => items.Remove(item) ? Save<object>(null) : null,
                _ => No(m)
            }).Proxy;
        }

        /// <summary>
        /// Any member not listed here throws NotImplementedException in this stub, while Visual
        /// Studio's automation model implements it.
        /// </summary>
        static object No(string member) => throw new NotImplementedException(member);

        object Open(string name)
        {
            project = name;
            return null;
        }

        static T Added<T>(List<T> list, T value)
        {
            list.Add(value);
            return value;
        }

        T Save<T>(T result)
        {
            File.WriteAllLines(Toolbox, items.Select(i => string.Join("\t", i)).Concat(tabs.Where(t => !items.Any(i => i[0] == t))));
            return result;
        }
    }

    // A transparent proxy that casts to any interface and hands each call to a function of the
    // member's name and arguments.
    class Com : RealProxy, IRemotingTypeInfo
    {
        readonly Func<string, object[], object> call;

        public Com(Func<string, object[], object> call) : base(typeof(MarshalByRefObject))
        {
            this.call = call;
        }

        public object Proxy => GetTransparentProxy();

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o) => true;

        public override IMessage Invoke(IMessage msg)
        {
            if (msg is IConstructionCallMessage construction)
            {
                return EnterpriseServicesHelper.CreateConstructionReturnMessage(construction, (MarshalByRefObject)Proxy);
            }
            IMethodCallMessage m = (IMethodCallMessage)msg;
            return new ReturnMessage(call(m.MethodName, m.Args), null, 0, m.LogicalCallContext, m);
        }
    }
}
