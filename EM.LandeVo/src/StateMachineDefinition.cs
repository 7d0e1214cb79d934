using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace EM.LandeVo
{
    /// <summary>
    /// Builds a state machine from its XML definition file. The root element is the root state:
    /// <code>
    /// &lt;State name="Main" class="MainState" initial="Start"&gt;
    ///   &lt;State name="Start" class="StartState"&gt;
    ///     &lt;Transition name="ShowEulaRequested" to="Eula" /&gt;
    ///   &lt;/State&gt;
    ///   &lt;State name="Eula" class="EulaState"&gt; ... &lt;/State&gt;
    ///   &lt;State name="Notify" class="NotifyState"&gt;
    ///     &lt;Args type="NotifyArgs"&gt;InvalidTimeDetected, Error, Ok&lt;/Args&gt;
    ///     &lt;Transition name="Completed" to="Start" /&gt;
    ///   &lt;/State&gt;
    ///   &lt;State name="Timeout" /&gt;
    /// &lt;/State&gt;
    /// </code>
    /// State: name (required, unique among siblings), class (a State type by name or full name,
    /// looked up in the root's assembly and the assemblies it references; absent = plain State),
    /// initial (name of the inner state entered first; absent = the first inner State element).
    /// Transition: name (what Entry or Do returns) and to (a sibling of the state).
    /// Args: the text alone is a string; with type it is an enum value, a number or bool, or an
    /// object built by the constructor that takes the comma-separated values in order (optional
    /// parameters may be left out), followed by Property=value pairs set after construction.
    /// </summary>
    internal static class StateMachineDefinition
    {
        public static void Load(State root, string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new LandeVoException($"State machine definition '{fileName}' not found");
            }

            XElement element = XDocument.Load(fileName).Root;
            if (element.Name.LocalName != "State")
            {
                throw new LandeVoException($"{fileName}: the root element must be a State");
            }

            List<Assembly> assemblies = new List<Assembly> { root.GetType().Assembly };
            foreach (AssemblyName name in root.GetType().Assembly.GetReferencedAssemblies())
            {
                try
                {
                    assemblies.Add(Assembly.Load(name));
                }
                catch (Exception)
                {
                    // An assembly that cannot be loaded holds no type of the definition.
                }
            }

            string rootClass = (string)element.Attribute("class");
            if (rootClass != null && FindType(assemblies, rootClass, typeof(State)) != root.GetType())
            {
                throw new LandeVoException($"{fileName}: root class '{rootClass}' is not {root.GetType().FullName}");
            }

            Build(root, element, assemblies);
        }

        private static void Build(State state, XElement element, List<Assembly> assemblies)
        {
            state.Name = (string)element.Attribute("name") ?? throw new LandeVoException($"State without name below '{state.parent?.Name}'");
            state.Args = ReadArgs(element.Element("Args"), assemblies);

            Dictionary<string, State> children = new Dictionary<string, State>();
            List<XElement> childElements = element.Elements("State").ToList();
            foreach (XElement childElement in childElements)
            {
                string className = (string)childElement.Attribute("class");
                Type type = className == null ? typeof(State) : FindType(assemblies, className, typeof(State));
                State child = (State)Activator.CreateInstance(type, nonPublic: true);
                child.parent = state;
                child.Context = state.Context;
                Build(child, childElement, assemblies);
                if (children.ContainsKey(child.Name))
                {
                    throw new LandeVoException($"State '{state.Name}' has two inner states '{child.Name}'");
                }
                children.Add(child.Name, child);
            }

            string initial = (string)element.Attribute("initial");
            if (initial != null && !children.TryGetValue(initial, out state.initialState))
            {
                throw new LandeVoException($"Initial state '{initial}' of '{state.Name}' does not exist");
            }
            if (initial == null && childElements.Count > 0)
            {
                state.initialState = children[(string)childElements[0].Attribute("name")];
            }

            foreach (XElement childElement in childElements)
            {
                State child = children[(string)childElement.Attribute("name")];
                foreach (XElement transition in childElement.Elements("Transition"))
                {
                    string name = (string)transition.Attribute("name");
                    string to = (string)transition.Attribute("to");
                    if (name == null || to == null || !children.TryGetValue(to, out State target))
                    {
                        throw new LandeVoException($"Transition '{name}' of '{state.Name}.{child.Name}' leads to no state of '{state.Name}' ('{to}')");
                    }
                    child.transitions[name] = target;
                }
            }

            if (state.parent == null && element.Elements("Transition").Any())
            {
                throw new LandeVoException($"The root state '{state.Name}' can have no transitions");
            }
        }

        private static object ReadArgs(XElement args, List<Assembly> assemblies)
        {
            if (args == null)
            {
                return null;
            }

            string text = args.Value.Trim();
            string typeName = (string)args.Attribute("type");
            if (typeName == null)
            {
                return text;
            }

            Type type = FindType(assemblies, typeName);
            if (type.IsEnum || type.IsPrimitive || type == typeof(string))
            {
                return ConvertValue(text, type);
            }

            List<string> values = text.Length == 0 ? new List<string>() : text.Split(',').Select(v => v.Trim()).ToList();
            List<string> positional = values.TakeWhile(v => !v.Contains('=')).ToList();
            ConstructorInfo constructor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(c => c.GetParameters().Length >= positional.Count
                                     && c.GetParameters().Skip(positional.Count).All(p => p.IsOptional));
            if (constructor == null)
            {
                throw new LandeVoException($"Args type '{typeName}' has no constructor for '{text}'");
            }

            ParameterInfo[] parameters = constructor.GetParameters();
            object[] arguments = parameters.Select((p, i) => i < positional.Count ? ConvertValue(positional[i], p.ParameterType) : p.DefaultValue).ToArray();
            object result = constructor.Invoke(arguments);

            foreach (string pair in values.Skip(positional.Count))
            {
                int split = pair.IndexOf('=');
                string name = pair.Substring(0, split).Trim();
                PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new LandeVoException($"Args type '{typeName}' has no property '{name}'");
                property.SetValue(result, ConvertValue(pair.Substring(split + 1).Trim(), property.PropertyType));
            }
            return result;
        }

        private static object ConvertValue(string text, Type type)
        {
            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Full name (nested types with '.' or '+') or simple name; the root's assembly is searched
        /// first. A state class must derive from State.
        /// </summary>
        private static Type FindType(List<Assembly> assemblies, string name, Type baseType = null)
        {
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                if (baseType != null)
                {
                    types = types.Where(baseType.IsAssignableFrom).ToArray();
                }

                Type type = types.FirstOrDefault(t => t.FullName == name || t.FullName.Replace('+', '.') == name)
                            ?? types.FirstOrDefault(t => t.Name == name);
                if (type != null)
                {
                    return type;
                }
            }
            throw new LandeVoException($"Type '{name}' not found" + (baseType == null ? "" : $" among the {baseType.Name} classes"));
        }
    }
}
