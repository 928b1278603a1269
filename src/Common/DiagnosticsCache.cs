/*
 * Holds at most one diagnostic item per context string. Each add overload builds an item with a
 * success, failure or warning result and replaces whatever that context held. ClearContext drops
 * one context, and GetItems returns a snapshot of the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Sdk.Intrusion;

namespace Lantedor.IntrusionExtensions.Common
{
    /// <summary>
    /// Keeps the latest diagnostic of each context.
    /// </summary>
    public class DiagnosticsCache
    {
        private readonly ConcurrentDictionary<string, IntrusionUnitDiagnosticItem> m_items = new ConcurrentDictionary<string, IntrusionUnitDiagnosticItem>();

        public void AddDiagnostic(string context, IntrusionUnitDiagnosticItem item)
        {
            m_items[context] = item;
        }

        public void AddDiagnostic(string context, string message)
        {
            AddDiagnostic(context, new IntrusionUnitDiagnosticItem(message, UnitDiagnosticResult.Success));
        }

        public void AddDiagnostic(string context, string message, Exception exception)
        {
            // The failure item carries exception.Message as its detail, so a null exception throws
            // NullReferenceException here.
            AddDiagnostic(context, new IntrusionUnitDiagnosticItem(message, UnitDiagnosticResult.Failure, exception.Message));
        }

        public void AddWarningDiagnostic(string context, string message)
        {
            AddDiagnostic(context, new IntrusionUnitDiagnosticItem(message, UnitDiagnosticResult.Warning));
        }

        public void ClearContext(string context)
        {
            m_items.TryRemove(context, out _);
        }

        public IList<IntrusionUnitDiagnosticItem> GetItems()
        {
            // ToList copies the values present at the moment of the call; the order of items is
            // not defined.
            return m_items.Values.ToList();
        }
    }
}
