/*
 * Stand-in for Visual Studio 2005's automation object (DTE, ProgID VisualStudio.DTE.8.0), which
 * this machine lacks. It holds only what TbxForm and Shared call: the toolbox window with its tabs
 * and their items, and the solution that takes the dummy projects. StandIn, a RealProxy, makes a
 * plain object below pass for an EnvDTE interface by forwarding each call to its member of that
 * name; a result that the interface types as another interface is forwarded the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using EnvDTE;

namespace BridaTix.Stubs
{
    public class StandIn : RealProxy, IRemotingTypeInfo
    {
        private readonly object target;

        private StandIn(Type type, object target) : base(type)
        {
            this.target = target;
        }

        public static T For<T>(object target)
        {
            return (T)For(typeof(T), target);
        }

        private static object For(Type type, object target)
        {
            return new StandIn(type, target).GetTransparentProxy();
        }

        public string TypeName { get; set; }

        // Like a COM object, a stand-in can be queried for any other interface (Solution as Solution2).
        public bool CanCastTo(Type type, object o)
        {
            return type.IsInterface;
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            try
            {
                object result = target.GetType().GetMethod(call.MethodName).Invoke(target, call.Args);
                Type returnType = ((MethodInfo)call.MethodBase).ReturnType;
                if (result != null && returnType.IsInterface && !returnType.IsInstanceOfType(result))
                    result = For(returnType, result);
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex)
            {
                return new ReturnMessage(ex.InnerException, call);
            }
        }
    }

    /// <summary>
    /// The DTE. It also stands for its Windows collection, the toolbox window and the toolbox,
    /// through which the code reaches the tabs.
    /// </summary>
    public class DteStandIn
    {
        public readonly TabsStandIn Tabs = new TabsStandIn();
        public SolutionStandIn Solution { get; } = new SolutionStandIn();

        public DteStandIn Windows { get { return this; } }
        public DteStandIn Item(object kind) { return this; }
        public object Object { get { return StandIn.For<ToolBox>(this); } }
        public TabsStandIn ToolBoxTabs { get { return Tabs; } }
    }

    public class TabsStandIn
    {
        public readonly List<TabStandIn> All = new List<TabStandIn>();
        public TabStandIn Active;

        public TabStandIn Item(object name)
        {
            TabStandIn tab = All.Find(t => t.Name == (string)name);
            if (tab == null)
                throw new ArgumentException("No toolbox tab is named " + name);
            return tab;
        }

        public TabStandIn Add(string name)
        {
            TabStandIn tab = new TabStandIn(this, name);
            All.Add(tab);
            return tab;
        }

        // Enumerates a copy, so that a tab can be deleted while the tabs are enumerated.
        public IEnumerator GetEnumerator()
        {
            return All.Select(t => StandIn.For<ToolBoxTab>(t)).ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// A toolbox tab; it also stands for its ToolBoxItems collection.
    /// </summary>
    public class TabStandIn
    {
        private readonly TabsStandIn owner;
        public string Name { get; }
        /// <summary>Each item's name and data (the assembly path).</summary>
        public readonly List<string[]> Items = new List<string[]>();

        public TabStandIn(TabsStandIn owner, string name)
        {
            this.owner = owner;
            Name = name;
        }

        public void Activate() { owner.Active = this; }
        public void Delete() { owner.All.Remove(this); }
        public TabStandIn ToolBoxItems { get { return this; } }

        public ToolBoxItem Add(string name, object data, vsToolBoxItemFormat format)
        {
            Items.Add(new[] { name, (string)data });
            return null;
        }
    }

    public class SolutionStandIn
    {
        /// <summary>Every project created: template, location and name.</summary>
        public readonly List<string[]> Created = new List<string[]>();
        /// <summary>How many of them are open.</summary>
        public int Open;

        public string GetProjectTemplate(string templateName, string language)
        {
            return System.IO.Path.Combine("ProjectTemplates", language, templateName);
        }

        public Project AddFromTemplate(string fileName, string destination, string projectName, bool exclusive)
        {
            Created.Add(new[] { fileName, destination, projectName });
            Open++;
            return null;
        }

        public void Close(bool saveFirst) { Open = 0; }
    }
}
