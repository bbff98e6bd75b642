using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Statistics;
using A;

namespace ZalriRex.ApplicationServer.Applications
{
    /// <summary>
    /// Calculation of Productions' attributes using custom formulas.
    /// </summary>
    internal class CalculatedProductions
    {
        /// <summary>
        /// Custom formula information.
        /// </summary>
        private class CustomFormula
        {
            public int Kind;
            /// <summary>
            /// The type of the outer class that contains the calculated property.
            /// </summary>
            public Type OuterType;
            /// <summary>
            /// The outer class calculated property, its value is used as source for the inner production.
            /// </summary>
            public PropertyInfo OuterProperty;
            /// <summary>
            /// Production calculated property.
            /// </summary>
            public PropertyInfo Property;
            /// <summary>
            /// Custom formula function name.
            /// </summary>
            public string FunctionName;
            /// <summary>
            /// Cached custom formula function delegate.
            /// </summary>
            public Delegate CachedDelegate;
        }

        /// <summary>
        /// The collection of custom formulas.
        /// </summary>
        private class CustomFormulaCollection : KeyedCollection<string, CustomFormula>
        {
            protected override string GetKeyForItem(CustomFormula item)
            {
                return item.Kind.ToString(CO.A(34943)) + CO.A(34952) + item.FunctionName;
            }
        }

        private Type[] supervisedTypes = new Type[]
            {
                typeof (Queue), typeof (Inbound), typeof (AgentDescription), typeof (Outbound), typeof (CampaignDescription)
            };

        private IMonitoring monitoring;
        private CustomFormulaCollection formulas;
        private FileSystemWatcher watcher;
        private Assembly compiledAssembly;

        /// <summary>
        /// Initializes the <see cref="CalculatedProductions"/> class.
        /// </summary>
        /// <param name="fileName">XML custom formula file name.</param>
        public CalculatedProductions(string fileName)
        {
            // Any failure while creating the watcher or doing the first load is only logged, so
            // the object is still built; until a load succeeds, formulas stays null and Calculate
            // does nothing.
            try
            {
                watcher = new FileSystemWatcher(Path.GetDirectoryName(fileName), Path.GetFileName(fileName));
                // Events stay off during the first synchronous load, so a change event cannot run
                // a second compile at the same time; they are switched on only after it.
                watcher.EnableRaisingEvents = false;
                watcher.Changed += this.OnFormulaFileChanged;
                if (File.Exists(fileName))
                    this.OnFormulaFileChanged(null, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(fileName), Path.GetFileName(fileName)));
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, CO.A(32182));
            }
        }

        public IMonitoring Monitoring
        {
            get
            {
                if (monitoring == null)
                {
                    monitoring = AppDomain.CurrentDomain.GetData(CO.A(273)) as IMonitoring;
                }
                if (monitoring == null)
                {
                    // Default monitoring manager
                    monitoring = Activator.CreateInstance(Type.GetType(CO.A(294))) as IMonitoring;
                    monitoring.LogLevel = MonitoringLevel.All;
                }
                return monitoring;
            }
            set
            {
                monitoring = value;
            }
        }

        /// <summary>
        /// Reads the custom formula XML file and compiles its source code.
        /// </summary>
        private void OnFormulaFileChanged(object sender, FileSystemEventArgs e)
        {
            Monitoring.Log(CO.A(34226) + e.FullPath, CO.A(32182));
            // Events are off while the file is read and compiled, so the burst of Changed events
            // one save can raise does not start overlapping rebuilds; line 262 switches them back
            // on, even after a failure, because the catch does not rethrow.
            watcher.EnableRaisingEvents = false;
            try
            {
                StringBuilder stringBuilder = new StringBuilder(5000);
                XmlDocument xmlDocument = new XmlDocument();
                // With no resolver, external entities and DTDs named in the formula file are not
                // fetched.
                xmlDocument.XmlResolver = null;
                CustomFormulaCollection formulaCollection = new CustomFormulaCollection();

                // Reads current XML custom formula file:
                try
                {
                    // FileShare.ReadWrite lets the file be read while the editor that saved it
                    // still holds it open.
                    using (StreamReader streamReader = new StreamReader(File.Open(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        xmlDocument.LoadXml(streamReader.ReadToEnd());
                }
                catch
                {
                    // We'll try the reading one more time.
                    Thread.Sleep(200);
                    // A second failure here is not caught locally; the outer catch logs it and the
                    // formulas already loaded stay in use.
                    using (StreamReader streamReader = new StreamReader(File.Open(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        xmlDocument.LoadXml(streamReader.ReadToEnd());
                }

                // Using System.CodeDom to compile this source code
                stringBuilder.AppendLine(CO.A(34305));
                stringBuilder.AppendLine(CO.A(34332));
                stringBuilder.AppendLine(CO.A(34371));
                stringBuilder.AppendLine(CO.A(34432));

                // Prepares compilable source code:
                stringBuilder.AppendLine(CO.A(34495));
                // Parse each custom formula entry in the XML file:
                foreach (Type type in supervisedTypes)
                {
                    using (XmlNodeList xmlNodeList = xmlDocument.SelectNodes(CO.A(34570) + type.Name + CO.A(34625)))
                        foreach (XmlNode xmlNode1 in xmlNodeList)
                        {
                            using (XmlNodeList xmlNodeList1 = xmlNode1.SelectNodes(CO.A(34630)))
                                foreach (XmlNode xmlNode2 in xmlNodeList1)
                                {
                                    string index1 = xmlNode2.Attributes[CO.A(34651)].Value;
                                    using (XmlNodeList xmlNodeList2 = xmlNode2.SelectNodes(CO.A(34660)))
                                        foreach (XmlNode xmlNode3 in xmlNodeList2)
                                        {
                                            // A missing or non-numeric attribute throws here and
                                            // stops the whole rebuild, so one bad entry keeps
                                            // every earlier formula in place.
                                            int index2 = int.Parse(xmlNode3.Attributes[CO.A(34677)].Value);
                                            string str2 = CO.A(34688) + index2.ToString();
                                            // The function name is built from the type name, the
                                            // outer property and the indexed property, so a
                                            // repeated entry in the XML makes a duplicate key when
                                            // it is added to the collection.
                                            string str3 = type.Name + CO.A(34715) + index1 + CO.A(34715) + str2;
                                            XmlNode xmlNode4 = xmlNode3.SelectSingleNode(CO.A(34718));
                                            Monitoring.Log(CO.A(34737) + type.Name + CO.A(8005) + index1 + CO.A(8005) + str2, CO.A(32182));
                                            // An entry with no source text is logged but creates
                                            // no function and no formula.
                                            if (xmlNode4 != null && xmlNode4.HasChildNodes)
                                            {
                                                // System.CodeDom needs the source code written as plain text.
                                                string str4 = (xmlNode4.FirstChild.Value ?? CO.A(34758)).Trim();
                                                // Creates a calculated property function:
                                                stringBuilder.AppendLine(CO.A(34763) + type.Name + CO.A(34788) + str3 + CO.A(34803) + type.Name + CO.A(34814) + str4 + CO.A(34825));
                                                // Maps the calculated property to the delegater using reflection:
                                                if (string.IsNullOrEmpty(index1))
                                                    formulaCollection.Add(new CustomFormula()
                                                        {
                                                            Kind = 1, OuterType = type, OuterProperty = null, Property = type.GetProperty(str2), FunctionName = str3
                                                        });
                                                else
                                                    formulaCollection.Add(new CustomFormula()
                                                        {
                                                            Kind = 1, OuterType = type, OuterProperty = type.GetProperty(index1), Property = type.GetProperty(index1).PropertyType.GetProperty(str2), FunctionName = str3
                                                        });
                                            }
                                        }
                                    // A second formula kind per entry targets one fixed property
                                    // instead of an indexed one.
                                    XmlNode xmlNode5 = xmlNode2.SelectSingleNode(CO.A(34830));
                                    if (xmlNode5 != null)
                                    {
                                        XmlNode xmlNode6 = xmlNode5.SelectSingleNode(CO.A(34845));
                                        if (xmlNode6 != null)
                                        {
                                            string str1 = type.Name + CO.A(34715) + index1 + CO.A(34860);
                                            XmlNode xmlNode7 = xmlNode6.SelectSingleNode(CO.A(34718));
                                            Monitoring.Log(CO.A(34737) + type.Name + CO.A(8005) + index1 + CO.A(34885), CO.A(32182));
                                            if (xmlNode7 != null && xmlNode7.HasChildNodes)
                                            {
                                                // System.CodeDom needs the source code written as plain text.
                                                string str2 = (xmlNode7.FirstChild.Value ?? CO.A(34758)).Trim();
                                                // Creates a calculated property function:
                                                stringBuilder.AppendLine(CO.A(34763) + type.Name + CO.A(34788) + str1 + CO.A(34803) + type.Name + CO.A(34814) + str2 + CO.A(34825));
                                                // Maps the calculated property to the delegater using reflection:
                                                if (string.IsNullOrEmpty(index1))
                                                    formulaCollection.Add(new CustomFormula()
                                                        {
                                                            Kind = 2, OuterType = type, OuterProperty = null, Property = type.GetProperty(CO.A(34910)), FunctionName = str1
                                                        });
                                                else
                                                    formulaCollection.Add(new CustomFormula()
                                                        {
                                                            Kind = 2, OuterType = type, OuterProperty = type.GetProperty(index1), Property = type.GetProperty(index1).PropertyType.GetProperty(CO.A(34910)), FunctionName = str1
                                                        });
                                            }
                                        }
                                    }
                                }
                        }
                }
                stringBuilder.AppendLine(CO.A(34931));

                // Compiles the source code

                CodeDomProvider codeDomProvider = new Microsoft.CSharp.CSharpCodeProvider();
                // The assembly is loaded in memory only; no file is written for it.
                CompilerParameters compilerParameters = new CompilerParameters()
                    {
                        GenerateExecutable = false,
                        GenerateInMemory = true
                    };
                
                // The full path of this assembly is referenced, so the compiler finds it whatever
                // the working folder is.
                string clsAssemblyPath = Assembly.GetExecutingAssembly().Location;
                compilerParameters.ReferencedAssemblies.Add(clsAssemblyPath);
                
                CompilerResults compilerResults = codeDomProvider.CompileAssemblyFromSource(compilerParameters, new string[] { stringBuilder.ToString() });
                // Warnings are logged too, but only errors block the swap below.
                foreach (CompilerError compilerError in compilerResults.Errors)
                    Monitoring.Log(CO.A(34934) + compilerError.ErrorText, CO.A(32182));

                // If the code compiles, the delegates are cached and the new formulas replace the previous ones.
                if (!compilerResults.Errors.HasErrors && compilerResults.CompiledAssembly != null)
                {
                    // First throws if the compiled code has no class with this name.
                    Type classType = compilerResults.CompiledAssembly.GetTypes().First(t => t.Name == CO.A(34955));
                    object obj = classType.InvokeMember(null, BindingFlags.CreateInstance, null, null, null);
                    foreach (CustomFormula formula in formulaCollection)
                    {
                        // The calculated properties delegate is cached for future operations.
                        formula.CachedDelegate = (Delegate)classType.GetField(formula.FunctionName).GetValue(obj);
                    }

                    // The assembly and the collection are replaced together under the same lock
                    // Calculate takes, so a running calculation never sees a mix of old and new
                    // formulas.
                    lock (this)
                    {
                        compiledAssembly = compilerResults.CompiledAssembly;
                        formulas = formulaCollection;
                    }
                }
            }
            catch (Exception exception)
            {
                Monitoring.Log(exception, CO.A(32182));
            }
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Executes a custom formula.
        /// </summary>
        /// <param name="obj">The supervised object whose calculated properties are set.</param>
        public void Calculate(SupervisionBaseClass obj)
        {
            try
            {
                Type type = null;
                object obj1 = null;

                // If no custom formula was loaded, exit
                if (formulas == null)
                    return;

                lock (this)
                {
                    // Find the calculated properties applicable to the object's type:
                    foreach (var formula in formulas.Where(f => f.OuterType.Equals(obj.GetType())))
                    {
                        // GetProperty returns null for a name the type does not have; such
                        // formulas are skipped silently.
                        if (formula.Property == null)
                            continue;
                        // If the custom formula delegate was not cached,
                        var @delegate = formula.CachedDelegate;
                        // Delegates are normally cached during loading; this path rebuilds one
                        // from the compiled assembly, taking its first type, and creates that
                        // instance once per call.
                        if (@delegate == null)
                        {
                            // get an object of the compiled type to feed the function delegate:
                            if (type == null)
                            {
                                type = compiledAssembly.GetTypes()[0];
                                obj1 = type.InvokeMember(null, BindingFlags.CreateInstance, null, null, null);
                            }
                            // Gets a reference to our function delegate.
                            @delegate = (Delegate)type.GetField(formula.FunctionName).GetValue(obj1);
                        }
                        // The custom formula delegate is invoked with the object and its result is set on the calculated property.
                        formula.Property.SetValue(formula.OuterProperty == null ? obj : formula.OuterProperty.GetValue(obj), @delegate.DynamicInvoke(new object[] { obj }));
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors are logged, never rethrown, so a bad formula cannot stop the caller.
                Monitoring.Log(exception, CO.A(32182));
            }
        }
    }
}
