// Stands in for System.Activities (Windows Workflow Foundation 4, not in Mono): the part of it the
// Web API's workflow execution uses. WorkflowInvoker runs a compiled activity: it sets the
// activity's In/InOut arguments from the inputs by name, runs it, and returns its Out/InOut
// arguments by name. XAML workflows are not read (ActivityXamlServices.Load throws).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
    public abstract class Activity
    {
        protected internal abstract void Run(ActivityContext context);
    }

    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        protected internal override void Run(ActivityContext context)
        {
            Execute(new CodeActivityContext(context));
        }
    }

    public abstract class CodeActivity<TResult> : Activity
    {
        public OutArgument<TResult> Result { get; set; }

        protected abstract TResult Execute(CodeActivityContext context);

        protected internal override void Run(ActivityContext context)
        {
            TResult result = Execute(new CodeActivityContext(context));
            if (Result == null)
                Result = new OutArgument<TResult>();
            context.SetValue(Result, result);
        }
    }

    public enum ArgumentDirection
    {
        In,
        Out,
        InOut
    }

    public abstract class Argument
    {
        public abstract ArgumentDirection Direction { get; }
        public abstract Type ArgumentType { get; }
    }

    public class InArgument<T> : Argument
    {
        public override ArgumentDirection Direction { get { return ArgumentDirection.In; } }
        public override Type ArgumentType { get { return typeof(T); } }
        public T Get(ActivityContext context) { return context.GetValue(this); }
    }

    public class OutArgument<T> : Argument
    {
        public override ArgumentDirection Direction { get { return ArgumentDirection.Out; } }
        public override Type ArgumentType { get { return typeof(T); } }
        public void Set(ActivityContext context, T value) { context.SetValue(this, value); }
    }

    public class InOutArgument<T> : Argument
    {
        public override ArgumentDirection Direction { get { return ArgumentDirection.InOut; } }
        public override Type ArgumentType { get { return typeof(T); } }
        public T Get(ActivityContext context) { return context.GetValue(this); }
        public void Set(ActivityContext context, T value) { context.SetValue(this, value); }
    }

    /// <summary>
    /// The values of an activity's arguments during one run.
    /// </summary>
    public class ActivityContext
    {
        private Dictionary<Argument, object> m_Values;

        internal ActivityContext(Dictionary<Argument, object> values)
        {
            m_Values = values;
        }

        public T GetValue<T>(InArgument<T> argument) { return (T)GetValue((Argument)argument); }
        public T GetValue<T>(InOutArgument<T> argument) { return (T)GetValue((Argument)argument); }
        public void SetValue<T>(OutArgument<T> argument, T value) { SetValue((Argument)argument, value); }
        public void SetValue<T>(InOutArgument<T> argument, T value) { SetValue((Argument)argument, value); }

        public object GetValue(Argument argument)
        {
            object value;
            if (argument != null && m_Values.TryGetValue(argument, out value))
                return value;
            return argument == null || !argument.ArgumentType.IsValueType ? null : Activator.CreateInstance(argument.ArgumentType);
        }

        public void SetValue(Argument argument, object value)
        {
            if (argument != null)
                m_Values[argument] = value;
        }

        internal Dictionary<Argument, object> Values { get { return m_Values; } }
    }

    public sealed class CodeActivityContext : ActivityContext
    {
        internal CodeActivityContext(ActivityContext context)
            : base(context.Values)
        {
        }
    }

    public static class WorkflowInvoker
    {
        public static IDictionary<string, object> Invoke(Activity workflow, IDictionary<string, object> inputs)
        {
            if (workflow == null)
                throw new ArgumentNullException("workflow");
            var arguments = workflow.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => typeof(Argument).IsAssignableFrom(p.PropertyType) && p.CanRead).ToList();
            var values = new Dictionary<Argument, object>();
            foreach (PropertyInfo p in arguments)
            {
                Argument argument = (Argument)p.GetValue(workflow);
                if (argument == null && p.CanWrite)
                {
                    argument = (Argument)Activator.CreateInstance(p.PropertyType);
                    p.SetValue(workflow, argument);
                }
                object value;
                if (argument != null && argument.Direction != ArgumentDirection.Out && inputs != null && inputs.TryGetValue(p.Name, out value))
                    values[argument] = value;
            }
            workflow.Run(new ActivityContext(values));
            var outputs = new Dictionary<string, object>();
            foreach (PropertyInfo p in workflow.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => typeof(Argument).IsAssignableFrom(p.PropertyType)))
            {
                Argument argument = (Argument)p.GetValue(workflow);
                object value;
                if (argument != null && argument.Direction != ArgumentDirection.In && values.TryGetValue(argument, out value))
                    outputs[p.Name] = value;
            }
            return outputs;
        }
    }
}

namespace System.Activities.XamlIntegration
{
    public static class ActivityXamlServices
    {
        public static Activity Load(string fileName)
        {
            throw new NotSupportedException("XAML workflows need System.Activities, which this stand-in does not provide: " + fileName);
        }
    }
}
