/*
 * Models a tree of ready counters. Each node reports a +1 or -1 delta through a delegate when its
 * own ready flag flips. SetReadyState first lets the subclass build its children from admin data,
 * then updates the children before the node itself. Remove reports -1 for each node still ready
 * and clears its children.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZalriRex.Admin;
using ZalriRex.Configuration;
using ZalriRex.Data;

namespace ZalriRex.Statistics
{
    [Serializable()]
    public abstract class BaseCounterHelper
    {
        /// <summary>
        /// Receives the node's category, its id and a delta of +1 or -1.
        /// </summary>
        public delegate void ReadyCounterImpactedDelegate(DispatcherRefreshItem counterCategory, string id , int delta);

        protected abstract void PopulateStructureFromAdmin(AdminAccess admin, ReadyCounterImpactedDelegate counterImpactDelegate);

        public string Id { get; set; }

        public bool Ready { get; set; }
        public SortedList<string, BaseCounterHelper> Children { get; set; }

        /// <summary>
        /// Subclasses call this to start with no children, not ready, and the given category.
        /// </summary>
        protected void Init(DispatcherRefreshItem categroy)
        {
            Children = new SortedList<string, BaseCounterHelper>();
            Ready = false;
            Category = categroy;
        }

        public void SetReadyState(AdminAccess admin, MediaType media, bool ready, ReadyCounterImpactedDelegate counterImpactDelegate)
        {
            PopulateStructureFromAdmin(admin, counterImpactDelegate);
            // Runs after PopulateStructureFromAdmin so newly added children receive the same ready
            // change.
            InternalSetReadyState(admin, media, ready, counterImpactDelegate);
        }
        protected virtual void InternalSetReadyState(AdminAccess admin, MediaType media, bool ready, ReadyCounterImpactedDelegate counterImpactDelegate)
        {
            foreach (BaseCounterHelper child in Children.Values)
            {
                child.SetReadyState(admin, media, ready, counterImpactDelegate);
            }
            if (counterImpactDelegate != null)
            {
                // Only a real transition is reported. Example: a not-ready node set ready reports
                // +1, and setting it ready again reports nothing.
                if (ready && Ready == false)
                    counterImpactDelegate(Category, Id, 1);
                else if (ready == false && Ready)
                    counterImpactDelegate(Category, Id, -1);
            }
            Ready = ready;
        }
        protected virtual DispatcherRefreshItem Category { get; set; }

        /// <summary>
        /// Children report first, and Ready is left as it was after the children are cleared.
        /// </summary>
        protected internal virtual void Remove(ReadyCounterImpactedDelegate counterImpactDelegate)
        {
            foreach (var child in Children.Values)
            {
                child.Remove(counterImpactDelegate);
            }
            if (Ready) counterImpactDelegate(Category, Id, -1);
            Children.Clear();
        }
    }
}
