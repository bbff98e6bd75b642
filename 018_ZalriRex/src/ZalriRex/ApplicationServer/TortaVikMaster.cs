/*
 * Hosts a single controller and returns it for every conversation. Assigning Settings creates that
 * controller, so it must be set before Core, Controllers or GetController are used.
 */
using System;
using System.Diagnostics;

namespace ZalriRex.ApplicationServer {
    public class TortaVikMaster : ICtiControllerMaster {
        internal TortaVik m_TheDefaultController = null;

        public TortaVikMaster() {
        }

        public ICtiController GetController(ICtiConversation conversation) {
            return m_TheDefaultController;
        }

        public ICtiController[] Controllers => new ICtiController[] { m_TheDefaultController };
        public ICtiCore Core {
            get {
                return m_TheDefaultController.m_Core;
            }
            set {
                m_TheDefaultController.m_Core = value;
                // Also points the admin's canonical formatter at the new core's SIP URI method.
                m_TheDefaultController.m_Admin.CanonicalFormater = value.GetCanonicalSipUri;
            }
        }

        public ICtiSettings Settings {
            get {
                return m_TheDefaultController.m_Settings;
            }
            set {
                // Only the first assignment builds the controller; later settings are ignored.
                if (m_TheDefaultController == null) {
                    try {
                        m_TheDefaultController = new TortaVik(value);
                    } catch (Exception t) {
                        Trace.WriteLine(t.ToString(), "TortaVikMaster");
                        // Logs, then rethrows, leaving the controller null.
                        throw;

                    }
                }
            }
        }
    }
}
