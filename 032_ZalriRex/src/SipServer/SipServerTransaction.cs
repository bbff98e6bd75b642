namespace ZalriRex.SipServer {
    using System;
    using System.Runtime;
    using System.Threading;
    using ZalriRex.ApplicationServer;
    using ZalriRex.ApplicationServer.Diagnostics;

    // summary:
    //		This is the base class for server transactions.

    // parameters:
    //		request         request to be handled in this transaction
    //		core            associated core
    public abstract class SipServerTransaction : SipTransaction {
        /// <summary>
        /// Server transactions always start from the request that created them; that request is
        /// also the first LastReceived, so a retransmission check has something to compare against
        /// before any later request arrives.
        /// </summary>
        public SipServerTransaction(SipRequest initialrequest, UACore core) : base(initialrequest, core) {
            m_LastReceived = initialrequest;

            // calculate ID according to RFC 3261
            ViaHeader v = initialrequest.SipHeaders.Via[0];
            string s = v.Parameters.Branch;
            // The id is built only when the top Via branch starts with the seven-character RFC
            // 3261 magic cookie and has at least one more character; otherwise m_Id stays null.
            if (s != null && s.Length > 7 && s[0] == 'z' && s[1] == '9' && s[2] == 'h' && s[3] == 'G' && s[4] == '4' && s[5] == 'b' && s[6] == 'K') {
                // Example: branch "z9hG4bKabc", sent-by "host:5060" and method INVITE give
                // "abchost:5060INVITE". The cookie is dropped; sent-by and method keep an INVITE
                // and a CANCEL with the same branch apart.
                m_Id = s.Substring(7) + v.SentBy + initialrequest.RequestLine.Method;
            }
        }

        public SipRequest LastReceived {
            get {
                return m_LastReceived;
            }
        }

        // summary:
        //		Process a request in this transaction

        // parameters:
        //		request         request to be handled in this transaction
        public virtual void ProcessRequest(SipRequest request) {
        }

        // summary:
        //		Process a response in this transaction

        // parameters:
        //		response        response to be handled in this transaction
        public virtual void ProcessResponse(SipResponse response) {
        }

        // summary:
        //		Process a new SIP message

        // parameters:
        //		request         request to be processed
        public override void Process(SipRequest request) {
            // The lock is taken per transaction so the core sees one message at a time for it; the
            // request is tagged with this transaction before the core handles it.
            UACore.Lock(this, "A40752A2-28E9-4405-BF34-FD5245FA31EB", "ZalriRex.SipServer.SipServerTransaction");
            try {
                request.Transaction = this;
                m_Core.ProcessServerTransaction(request);
            }
            finally {
                UACore.Unlock(this, "A40752A2-28E9-4405-BF34-FD5245FA31EB");
            }
        }

        // summary:
        //		Process a response related to this transaction

        // parameters:
        //		response        response to be processed in this transaction
        public override void Process(SipResponse response) {
            // Same locking as for requests, so that a response and a retransmitted request for one
            // transaction never reach the core at the same time.
            UACore.Lock(this, "E2DEBDBA-83B9-41BC-857F-575B573CD91E", "ZalriRex.SipServer.SipServerTransaction");
            try {
                response.Transaction = this;
                m_Core.ProcessServerTransaction(response);
            }
            finally {
                UACore.Unlock(this, "E2DEBDBA-83B9-41BC-857F-575B573CD91E");
            }
        }

        // summary:
        //		Checks if this transaction matches with the given request

        // parameters:
        //		request     request to be compared

        // returns:
        //		TRUE, if the given request matches with this transaction
        public bool Match(SipRequest request) {
            // An INVITE retransmission may lack the To tag the initial request had; in that case
            // it still matches. The rest of the match compares the full CSeq text and the whole
            // top Via.
            if (request.RequestLine.Method == SipRequest.Method.INVITE) {
                return request.SipHeaders.CallID.Value == m_InitialRequest.SipHeaders.CallID.Value
                    && (request.SipHeaders.CSeq.ToString()) == m_InitialRequest.SipHeaders.CSeq.ToString()
                    && request.RequestLine.URI.CompareTo(m_InitialRequest.RequestLine.URI) == 0
                    && ((request.SipHeaders.To.Parameters.Tag == m_InitialRequest.SipHeaders.To.Parameters.Tag) || (request.SipHeaders.To.Parameters.Tag == null && m_InitialRequest.SipHeaders.To.Parameters.Tag != null))
                    && request.SipHeaders.From.Parameters.Tag == m_InitialRequest.SipHeaders.From.Parameters.Tag
                    && (request.SipHeaders.Via[0].ToString()) == m_InitialRequest.SipHeaders.Via[0].ToString();
            }
            else if (request.RequestLine.Method == SipRequest.Method.ACK) {
                // An ACK carries its own method in CSeq, so only the sequence number is compared.
                // Its To tag must equal the tag of the response sent, so m_Response must not be
                // null when an ACK is matched.
                return request.SipHeaders.CallID.Value == m_InitialRequest.SipHeaders.CallID.Value
                    && request.SipHeaders.CSeq.Sequence == m_InitialRequest.SipHeaders.CSeq.Sequence
                    && request.RequestLine.URI.CompareTo(m_InitialRequest.RequestLine.URI) == 0
                    && request.SipHeaders.From.Parameters.Tag == m_InitialRequest.SipHeaders.From.Parameters.Tag
                    && (request.SipHeaders.Via[0].ToString()) == m_InitialRequest.SipHeaders.Via[0].ToString()
                    && request.SipHeaders.To.Parameters.Tag == m_Response.SipHeaders.To.Parameters.Tag;

            }
            else {
                // Other methods need an exact To tag match, null against null included.
                return request.SipHeaders.CallID.Value == m_InitialRequest.SipHeaders.CallID.Value
                    && (request.SipHeaders.CSeq.ToString()) == m_InitialRequest.SipHeaders.CSeq.ToString()
                    && request.RequestLine.URI.CompareTo(m_InitialRequest.RequestLine.URI) == 0
                    && request.SipHeaders.To.Parameters.Tag == m_InitialRequest.SipHeaders.To.Parameters.Tag
                    && request.SipHeaders.From.Parameters.Tag == m_InitialRequest.SipHeaders.From.Parameters.Tag
                    && (request.SipHeaders.Via[0].ToString()) == m_InitialRequest.SipHeaders.Via[0].ToString();
            }
        }

        /// <summary>
        /// Null when the top Via branch has no magic cookie.
        /// </summary>
        public string m_Id = null;
        protected SipResponse m_Response = null;
        protected SipRequest m_LastReceived = null;

        // summary:
        //		Checks if this transaction matches with the given request

        // parameters:
        //		request     request to be compared

        // returns:
        //		TRUE, if the given cancel request matches with this transaction
        public bool MatchCancel(SipRequest request) {
            // With an RFC 3261 branch, a CANCEL matches on branch and sent-by alone. ACK and
            // CANCEL transactions are never the target of a CANCEL.
            if (request.SipHeaders.Via[0].Parameters.Branch != null && request.SipHeaders.Via[0].Parameters.Branch.StartsWith(BranchHeaderParameter.MagicCookie)) {
                return request.SipHeaders.Via[0].Parameters.Branch == m_InitialRequest.SipHeaders.Via[0].Parameters.Branch
                    && request.SipHeaders.Via[0].SentBy == m_InitialRequest.SipHeaders.Via[0].SentBy
                    && m_InitialRequest.RequestLine.Method != SipRequest.Method.ACK
                    && m_InitialRequest.RequestLine.Method != SipRequest.Method.CANCEL;
            }
            else {
                // Without the magic cookie, matching falls back to comparing dialog fields and the
                // whole top Via text; CSeq is compared by number only, because the CANCEL carries
                // its own method.
                return request.RequestLine.URI.CompareTo(m_InitialRequest.RequestLine.URI) == 0
                    && request.SipHeaders.To.Parameters.Tag == m_InitialRequest.SipHeaders.To.Parameters.Tag
                    && request.SipHeaders.From.Parameters.Tag == m_InitialRequest.SipHeaders.From.Parameters.Tag
                    && request.SipHeaders.CallID.Value == m_InitialRequest.SipHeaders.CallID.Value
                    && request.SipHeaders.CSeq.Sequence == m_InitialRequest.SipHeaders.CSeq.Sequence
                    && request.SipHeaders.Via[0].ToString() == m_InitialRequest.SipHeaders.Via[0].ToString();
            }
        }
    }
}
