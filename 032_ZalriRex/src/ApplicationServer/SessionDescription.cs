/*
 * Parses an SDP text body whose lines are separated by CRLF into a SessionDescription object
 * model, lets callers read and change the origin, media directions, RTP symmetry and connection
 * addresses, and writes the model back out as text or UTF-8 bytes. The string constructor walks
 * the lines once with a shared index, prefix and suffix. It passes through fixed sections in the
 * order v, o, s, optional i/u/e/p/c/b, t with r, z/k/a, then m blocks, and clears IsMalformed only
 * when every line was consumed. Nested types hold the parsed pieces: Origin, ConnectionData,
 * TimeDescription, Attribute, and MediaDescription with its MediaAnnoucement. Each
 * MediaDescription keeps a reference to its owning SessionDescription, so media-level direction
 * and RTP symmetry lookups can fall back to session-level attributes. The copy, re-origin and
 * Update paths deep-copy the nested objects and re-parent copied media blocks to the new owner.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Holds one session description as ordered lists of raw or parsed field values. Every instance
    /// starts out malformed, and only the string constructor can clear that flag, after a complete
    /// pass over the input.
    /// </summary>
    public class SessionDescription
    {



        /// <summary>
        /// Static and writable, so an assignment anywhere changes the value every caller sees.
        /// </summary>
        public static string MimeType = "application/sdp";

        /// <summary>
        /// Splits one line of the form x=value into its one-character type and the text after the
        /// equals sign, so "s=Talk" gives prefix 's' and suffix "Talk". Null lines, empty lines,
        /// one-character lines and lines whose second character is not '=' all yield prefix '\0'
        /// and an empty suffix. No section loop in the parser accepts '\0', so such a line ends
        /// parsing at that point.
        /// </summary>
        private static void SplitLine(string str, out char prefix, out string suffix)
        {
            prefix = '\0';
            suffix = string.Empty;

            if (string.IsNullOrEmpty(str)) return;
            try
            {
                // For a one-character string, str[1] throws. The empty catch turns that into the
                // default '\0' result set above.
                if (!str[1].Equals('=')) return;
                prefix = str[0];
                suffix = str.Substring(2);
            }
            catch { }
        }

        /// <summary>
        /// These are session-level fields in the order they appear in the text. The string lists
        /// keep each line's value verbatim without the x= prefix, and ToString writes them back in
        /// the same order.
        /// </summary>
        private int m_ProtocolVersion;
        private Origin m_OwnerAndSessionId;
        private string m_SessionName;
        private List<string> m_SessionInformations;
        private List<string> m_UriOfDescriptions;
        private List<string> m_EmailAddresses;
        private List<string> m_PhoneNumbers;
        private List<ConnectionData> m_ConnectionInformations;
        private List<string> m_BandwithInformations;
        private List<TimeDescription> m_TimeDescriptions;
        private List<string> m_TimeZoneAdjustments;
        private List<string> m_EncryptionKeys;
        private List<Attribute> m_SessionAttributes;
        private List<MediaDescription> m_MediaDescriptions;

        /// <summary>
        /// Set true by the parameterless constructor and cleared only at the end of a successful
        /// parse.
        /// </summary>
        private bool m_Malformed;
        public bool IsMalformed { get { return m_Malformed; } }

        /// <summary>
        /// Every constructor chains here, so all lists are non-null from the start, while
        /// m_OwnerAndSessionId and m_SessionName stay null until something sets them.
        /// </summary>
        private SessionDescription()
        {
            m_SessionInformations = new List<string>();
            m_UriOfDescriptions = new List<string>();
            m_EmailAddresses = new List<string>();
            m_PhoneNumbers = new List<string>();
            m_ConnectionInformations = new List<ConnectionData>();
            m_BandwithInformations = new List<string>();
            m_TimeDescriptions = new List<TimeDescription>();
            m_TimeZoneAdjustments = new List<string>();
            m_EncryptionKeys = new List<string>();
            m_SessionAttributes = new List<Attribute>();
            m_MediaDescriptions = new List<MediaDescription>();
            m_Malformed = true;
        }

        /// <summary>
        /// Deep copy used by the re-origin constructor. Strings are shared because they are
        /// immutable, while Origin, ConnectionData, TimeDescription, Attribute and MediaDescription
        /// objects are cloned, so changes to the copy do not reach the source. m_Malformed is not
        /// copied, so the copy reports IsMalformed as true. A null source gives an empty
        /// description.
        /// </summary>
        private SessionDescription(SessionDescription initial)
            : this()
        {
            if (initial != null)
            {
                m_ProtocolVersion = initial.m_ProtocolVersion;
                // The source must have an origin, because the Origin copy constructor reads its
                // fields directly.
                m_OwnerAndSessionId = new Origin(initial.m_OwnerAndSessionId);
                m_SessionName = initial.m_SessionName;

                for (int i = 0; i < initial.m_SessionInformations.Count; i++) m_SessionInformations.Add(initial.m_SessionInformations[i]);
                for (int i = 0; i < initial.m_UriOfDescriptions.Count; i++) m_UriOfDescriptions.Add(initial.m_UriOfDescriptions[i]);
                for (int i = 0; i < initial.m_EmailAddresses.Count; i++) m_EmailAddresses.Add(initial.m_EmailAddresses[i]);
                for (int i = 0; i < initial.m_PhoneNumbers.Count; i++) m_PhoneNumbers.Add(initial.m_PhoneNumbers[i]);
                for (int i = 0; i < initial.m_ConnectionInformations.Count; i++) m_ConnectionInformations.Add(new ConnectionData(initial.m_ConnectionInformations[i]));
                for (int i = 0; i < initial.m_BandwithInformations.Count; i++) m_BandwithInformations.Add(initial.m_BandwithInformations[i]);
                for (int i = 0; i < initial.m_TimeDescriptions.Count; i++) m_TimeDescriptions.Add(new TimeDescription(initial.m_TimeDescriptions[i]));
                for (int i = 0; i < initial.m_TimeZoneAdjustments.Count; i++) m_TimeZoneAdjustments.Add(initial.m_TimeZoneAdjustments[i]);
                for (int i = 0; i < initial.m_EncryptionKeys.Count; i++) m_EncryptionKeys.Add(initial.m_EncryptionKeys[i]);
                for (int i = 0; i < initial.m_SessionAttributes.Count; i++) m_SessionAttributes.Add(new Attribute(initial.m_SessionAttributes[i]));
                // Each copied media block gets this new instance as its owner, so its recursive
                // lookups read this copy's session attributes, not the source's.
                for (int i = 0; i < initial.m_MediaDescriptions.Count; i++) m_MediaDescriptions.Add(new MediaDescription(this, initial.m_MediaDescriptions[i]));
            }
        }

        /// <summary>
        /// Parses CRLF-separated SDP text. Each section loop reads lines through one shared index
        /// and keeps the prefix and suffix of the first line it does not accept, so the next
        /// section starts with that line already split. A required line that is missing or out of
        /// place, or a session c= or m= line that cannot be parsed, returns early with IsMalformed
        /// still true and the later fields left empty.
        /// </summary>
        public SessionDescription(string rawData)
            : this()
        {
            int index = 0;
            // Only "\r\n" separates lines, so text that uses bare "\n" stays a single element and
            // fails the length check below. Input ending in CRLF produces a final empty element.
            string[] lines = rawData.Split(new string[] { "\r\n" }, StringSplitOptions.None);

            // The v, o and s lines are required, so fewer than three elements can never be
            // well-formed. Empty input splits into one empty element and stops here.
            if (lines.Length < 3) return;


            // v=  (protocol version)

            char prefix;
            string suffix;
            SplitLine(lines[0], out prefix, out suffix);

            // int.Parse is used here, so a non-numeric version throws out of the constructor
            // rather than setting IsMalformed.
            if (prefix.Equals('v')) m_ProtocolVersion = int.Parse(suffix);
            else return;


            // o=  (owner/creator and session identifier)

            SplitLine(lines[1], out prefix, out suffix);

            if (prefix.Equals('o'))
            {
                // Origin.CreateInstance returns null unless the value has exactly six
                // single-space-separated fields with a numeric session id and version.
                m_OwnerAndSessionId = Origin.CreateInstance(suffix);
                if (m_OwnerAndSessionId == null) return;
            }
            else return;


            // s=  (session name)

            SplitLine(lines[2], out prefix, out suffix);

            if (prefix.Equals('s')) m_SessionName = suffix;
            else return;


            // i=*  (session information)
            // u=*  (URI of description)
            // e=*  (email address)
            // p=*  (phone number)
            // c=*  (connection information -- not required if included in all media)
            // b=*  (bandwidth information)

            index = 3;
            // When there is no fourth line, prefix still holds 's' from the session name, which no
            // later loop accepts. Index then equals the line count, so a three-line description is
            // well-formed.
            if(index < lines.Length) SplitLine(lines[index], out prefix, out suffix);

            // following lists the prefixes still allowed. Each accepted type narrows the set to
            // itself and the types after it, which enforces the order i, u, e, p, c, b and allows
            // repeats. Example: after "e=..." the set is "epcb", so a later "i=..." is refused. No
            // later section accepts 'i' either, so the parse ends with that line unconsumed and
            // IsMalformed true.
            string following = "iuepcb";
            // The loop also stops on a t, z, k, a or m line, which the following sections then
            // pick up without re-reading it.
            while (index < lines.Length && following.IndexOf(prefix) >= 0)
            {
                if (prefix.Equals('i'))
                {
                    following = "iuepcb";
                    m_SessionInformations.Add(suffix);
                }
                else if (prefix.Equals('u'))
                {
                    following = "uepcb";
                    m_UriOfDescriptions.Add(suffix);
                }
                else if (prefix.Equals('e'))
                {
                    following = "epcb";
                    m_EmailAddresses.Add(suffix);
                }
                else if (prefix.Equals('p'))
                {
                    following = "pcb";
                    m_PhoneNumbers.Add(suffix);
                }
                else if (prefix.Equals('c'))
                {
                    following = "cb";
                    ConnectionData data = ConnectionData.CreateInstance(suffix);
                    // A session-level c= line with fewer than three space-separated fields stops
                    // parsing and leaves the description malformed.
                    if (data == null) return;
                    m_ConnectionInformations.Add(data);
                }
                else if (prefix.Equals('b'))
                {
                    following = "b";
                    m_BandwithInformations.Add(suffix);
                }

                // Advancing and re-splitting at the bottom of every loop leaves prefix and suffix
                // describing the line at index, which is what the loop condition and the following
                // sections test.
                index++;
                if (index >= lines.Length) break;
                SplitLine(lines[index], out prefix, out suffix);
            }


            // t=*  
            // r=*  (zero or more repeat times)

            while (index < lines.Length && prefix.Equals('t'))
            {
                // TimeDescription.CreateInstance keeps the raw t= value and never returns null, so
                // no check is needed. Zero t= lines are accepted, because this loop simply does
                // not run.
                TimeDescription td = TimeDescription.CreateInstance(suffix);

                index++;
                if (index >= lines.Length) break;
                SplitLine(lines[index], out prefix, out suffix);

                // Consumes every r= line that directly follows its t= line. The first line that is
                // not r= ends the inner loop and, if it is another t=, starts the next time block.
                while (prefix.Equals('r'))
                {
                    td.AddRepeat(suffix);

                    index++;
                    if (index >= lines.Length) break;
                    SplitLine(lines[index], out prefix, out suffix);
                }

                m_TimeDescriptions.Add(td);
            }

            //  z=  (time zone adjustments)
            //  k=  (encryption key)
            //  a=  (zero or more session attribute lines)

            following = "zka";
            // Uses the same narrowing scheme as the earlier optional section, here enforcing z,
            // then k, then a. Each a= value becomes an Attribute that the direction and RTP
            // symmetry properties later inspect.
            while (index < lines.Length && following.IndexOf(prefix) >= 0)
            {
                if (prefix.Equals('z'))
                {
                    following = "zka";
                    m_TimeZoneAdjustments.Add(suffix);
                }
                else if (prefix.Equals('k'))
                {
                    following = "ka";
                    m_EncryptionKeys.Add(suffix);
                }
                else if (prefix.Equals('a'))
                {
                    following = "a";
                    m_SessionAttributes.Add(new Attribute(suffix));
                }

                index++;
                if (index >= lines.Length) break;
                SplitLine(lines[index], out prefix, out suffix);
            }

            // Next:  
            //  m=*  (media name and transport address)
            //  i=*  (media title)
            //  c=*  (connection information -- optional if included at
            //        session-level)
            //  b=*  (zero or more bandwidth information lines)
            //  k=*  (encryption key)
            //  a=*  (zero or more media attribute lines)

            while (index < lines.Length && prefix.Equals('m'))
            {
                // A media value with fewer than three fields makes MediaAnnoucement.CreateInstance
                // fail, which stops parsing and leaves the description malformed.
                MediaDescription md = MediaDescription.CreateInstance(this, suffix);
                if (md == null) return;

                // Each media block restarts the allowed set at i, c, b, k, a, in that order. A
                // following m= line is not in the set, so it ends the inner loop and begins the
                // next pass of the outer loop.
                following = "icbka";
                index++;
                // When the m= line is the last line, the media block is added before break leaves
                // the loop, so a final media line with no following lines is kept.
                if (index >= lines.Length) { m_MediaDescriptions.Add(md); break; }
                SplitLine(lines[index], out prefix, out suffix);

                while (index < lines.Length && following.IndexOf(prefix) >= 0)
                {
                    if (prefix.Equals('i'))
                    {
                        following = "icbka";
                        md.AddTitle(suffix);
                    }
                    else if (prefix.Equals('c'))
                    {
                        following = "cbka";
                        // AddConnectionInformation returns false for a value with fewer than three
                        // fields. The result is not examined here, so such a line is left out and
                        // parsing continues.
                        md.AddConnectionInformation(suffix);
                    }
                    else if (prefix.Equals('b'))
                    {
                        following = "bka";
                        md.AddBandwidthInformation(suffix);
                    }
                    else if (prefix.Equals('k'))
                    {
                        following = "ka";
                        md.AddEncryptionKey(suffix);
                    }
                    else if (prefix.Equals('a'))
                    {
                        following = "a";
                        md.AddMediaAttribute(suffix);
                    }
                    
                    index++;
                    if (index >= lines.Length) break;
                    SplitLine(lines[index], out prefix, out suffix);
                }

                // Reached when the inner loop meets a line outside its set or breaks at the last
                // line. In either case the block is stored before the outer condition is
                // rechecked.
                m_MediaDescriptions.Add(md);
            }


            // The description counts as well-formed only if every line was consumed; any line out
            // of the expected order stops parsing early and leaves IsMalformed true. A trailing
            // empty element after a final CRLF counts as consumed, so input ending in "\r\n" is
            // accepted.
            if (index < lines.Length && !(index == lines.Length - 1 && lines[index].Length == 0)) m_Malformed = true;
            else m_Malformed = false;
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and parses the text. A null array becomes an empty string,
        /// which yields an empty, malformed description instead of an exception.
        /// </summary>
        public SessionDescription(byte[] rawData)
            : this(rawData == null ? string.Empty : Encoding.UTF8.GetString(rawData)) { }

        /// <summary>
        /// A process-wide counter shared by every re-origin call. Each call advances it before use.
        /// </summary>
        private static long LastSessionId;
        /// <summary>
        /// Builds a deep copy of sdp and replaces its origin with the given user name, a fresh
        /// session id, version 1, and the address in IN IP4 or IN IP6 form. sdp must have an
        /// origin, because the copy constructor clones it. Like every copy, the result keeps
        /// IsMalformed true.
        /// </summary>
        public SessionDescription(SessionDescription sdp, string OriginUserName, System.Net.IPAddress OriginIPAddress) : this(sdp)
        {
                // The counter counts up from 1 and wraps to 0 once it has reached long.MaxValue /
                // 2, so ids stay between 0 and 4611686018427387903. It advances even when the
                // address family is rejected below.
                if (LastSessionId < long.MaxValue / 2) LastSessionId++;
                else LastSessionId = 0;

                // IPAddress.ToString gives dotted form for IPv4 and colon form for IPv6, and that
                // text becomes the origin address.
                if (OriginIPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    m_OwnerAndSessionId.UserName = OriginUserName;
                    m_OwnerAndSessionId.SessionId = LastSessionId;
                    m_OwnerAndSessionId.Version = 1;
                    m_OwnerAndSessionId.NetworkType = "IN";
                    m_OwnerAndSessionId.AddressType = "IP4";
                    m_OwnerAndSessionId.Address = OriginIPAddress.ToString();
                }
                else if (OriginIPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    m_OwnerAndSessionId.UserName = OriginUserName;
                    m_OwnerAndSessionId.SessionId = LastSessionId;
                    m_OwnerAndSessionId.Version = 1;
                    m_OwnerAndSessionId.NetworkType = "IN";
                    m_OwnerAndSessionId.AddressType = "IP6";
                    m_OwnerAndSessionId.Address = OriginIPAddress.ToString();
                }
                else
                {
                    // Any other address family leaves the copied origin unchanged, and only a log
                    // entry records it.
                    SipURI.Monitoring.Log("Could not interpret OriginAddress while generating SDP!", "SDP", MonitoringLevel.Fatal);
                }
        }


        public int ProtocolVersion
        {
            get { return m_ProtocolVersion; }
            set { m_ProtocolVersion = value; }
        }

        /// <summary>
        /// Returns the live Origin, so callers can change its fields in place. It is null when
        /// parsing stopped before or at the o= line.
        /// </summary>
        public Origin OwnerAndSessionId { get { return m_OwnerAndSessionId; } }

        public string SessionName
        {
            get { return m_SessionName; }
            set { m_SessionName = value; }
        }

        public enum SessionDirection
        {
            unknown,
            sendrecv,
            sendonly,
            recvonly,
            inactive
        }

        /// <summary>
        /// Session-level direction read from the session a= lines. The first attribute whose whole
        /// value is exactly sendrecv, sendonly, recvonly or inactive decides. With none, the result
        /// is unknown.
        /// </summary>
        public SessionDirection SessionLevelDirection
        {
            get
            {
                for (int i = 0; i < m_SessionAttributes.Count; i++)
                {
                    if (m_SessionAttributes[i].IsDirection)
                    {
                        if (m_SessionAttributes[i].IsDirectionInactive) return  SessionDirection.inactive;
                        if (m_SessionAttributes[i].IsDirectionReceiveOnly) return SessionDirection.recvonly;
                        if (m_SessionAttributes[i].IsDirectionSendOnly) return SessionDirection.sendonly;
                        if (m_SessionAttributes[i].IsDirectionSendReceive) return SessionDirection.sendrecv;
                    }
                }

                return SessionDirection.unknown;
            }
            // Rewrites the first direction attribute in place, keeping its position among the a=
            // lines, or appends a new one when there is none. Setting unknown removes a direction
            // attribute and adds nothing.
            set
            {
                switch (value)
                {
                    case SessionDirection.inactive:
                        for (int i = 0; i < m_SessionAttributes.Count; i++)
                        {
                            if (m_SessionAttributes[i].IsDirection)
                            {
                                m_SessionAttributes[i].IsDirectionInactive = true;
                                return;
                            }
                        }
                        // The empty attribute is only a carrier. Setting the flag replaces its raw
                        // value with the keyword.
                        Attribute inactive = new Attribute(string.Empty);
                        inactive.IsDirectionInactive = true;
                        m_SessionAttributes.Add(inactive);
                        break;

                    case SessionDirection.recvonly:
                        for (int i = 0; i < m_SessionAttributes.Count; i++)
                        {
                            if (m_SessionAttributes[i].IsDirection)
                            {
                                m_SessionAttributes[i].IsDirectionReceiveOnly = true;
                                return;
                            }
                        }
                        Attribute recvonly = new Attribute(string.Empty);
                        recvonly.IsDirectionReceiveOnly = true;
                        m_SessionAttributes.Add(recvonly);
                        break;

                    case SessionDirection.sendonly:
                        for (int i = 0; i < m_SessionAttributes.Count; i++)
                        {
                            if (m_SessionAttributes[i].IsDirection)
                            {
                                m_SessionAttributes[i].IsDirectionSendOnly = true;
                                return;
                            }
                        }
                        Attribute sendonly = new Attribute(string.Empty);
                        sendonly.IsDirectionSendOnly = true;
                        m_SessionAttributes.Add(sendonly);
                        break;

                    case SessionDirection.sendrecv:
                        for (int i = 0; i < m_SessionAttributes.Count; i++)
                        {
                            if (m_SessionAttributes[i].IsDirection)
                            {
                                m_SessionAttributes[i].IsDirectionSendReceive = true;
                                return;
                            }
                        }
                        Attribute sendrecv = new Attribute(string.Empty);
                        sendrecv.IsDirectionSendReceive = true;
                        m_SessionAttributes.Add(sendrecv);
                        break;

                    case SessionDirection.unknown:
                        // Only the first direction attribute is removed. Any further one stays and
                        // becomes the first match on the next read.
                        for (int index = 0; index < m_SessionAttributes.Count; index++)
                        {
                            if (m_SessionAttributes[index].IsDirection)
                            {
                                m_SessionAttributes.RemoveAt(index);
                                return;
                            }
                        }
                        break;
                }
            }
        }

        public enum RtpSymmetryDirection
        {
            unknown,
            active,
            passive,
            both
        }

        /// <summary>
        /// Uses the same first-match rule as SessionLevelDirection, but for the values
        /// direction:active, direction:passive and direction:both.
        /// </summary>
        public RtpSymmetryDirection SessionLevelRtpSymmetry
        {
            get
            {
                for (int i = 0; i < m_SessionAttributes.Count; i++)
                {
                    if (m_SessionAttributes[i].IsRtpSymmetry)
                    {
                        if (m_SessionAttributes[i].IsRtpActive) return RtpSymmetryDirection.active;
                        if (m_SessionAttributes[i].IsRtpPassive) return RtpSymmetryDirection.passive;
                        if (m_SessionAttributes[i].IsRtpBoth) return RtpSymmetryDirection.both;
                    }
                }

                return RtpSymmetryDirection.unknown;
            }
            // Mirrors the direction setter: it overwrites the first symmetry attribute, appends
            // one if none exists, or removes the first one for unknown.
            set
            {
                switch (value)
                {
                    case RtpSymmetryDirection.unknown:
                        for (int i = 0; i < m_SessionAttributes.Count; i++)
                        {
                            if (m_SessionAttributes[i].IsRtpSymmetry)
                            {
                                m_SessionAttributes.RemoveAt(i);
                                return;
                            }
                        }
                        break;

                    case RtpSymmetryDirection.active:
                        for (int i = 0; i < m_SessionAttributes.Count; i++)
                        {
                            if (m_SessionAttributes[i].IsRtpSymmetry)
                            {
                                m_SessionAttributes[i].IsRtpActive = true;
                                return;
                            }
                        }
                        Attribute active = new Attribute(string.Empty);
                        active.IsRtpActive = true;
                        m_SessionAttributes.Add(active);
                        break;

                    case RtpSymmetryDirection.passive:
                        for (int i = 0; i < m_SessionAttributes.Count; i++)
                        {
                            if (m_SessionAttributes[i].IsRtpSymmetry)
                            {
                                m_SessionAttributes[i].IsRtpPassive = true;
                                return;
                            }
                        }
                        Attribute passive = new Attribute(string.Empty);
                        passive.IsRtpPassive = true;
                        m_SessionAttributes.Add(passive);
                        break;

                    case RtpSymmetryDirection.both:
                        for (int i = 0; i < m_SessionAttributes.Count; i++)
                        {
                            if (m_SessionAttributes[i].IsRtpSymmetry)
                            {
                                m_SessionAttributes[i].IsRtpBoth = true;
                                return;
                            }
                        }
                        Attribute both = new Attribute(string.Empty);
                        both.IsRtpBoth = true;
                        m_SessionAttributes.Add(both);
                        break;
                }
            }
        }

        /// <summary>
        /// Direction of the first media block whose media field is exactly "audio", using an
        /// ordinal, case-sensitive match. A read uses that block's own direction or, without one,
        /// the session-level direction. With no audio block at all, the result is unknown, even
        /// when a session-level direction exists.
        /// </summary>
        public SessionDirection VoiceDirection
        {
            get
            {
                for (int i = 0; i < m_MediaDescriptions.Count; i++)
                {
                    if (m_MediaDescriptions[i].NameAndTransportAddress.Media.Equals("audio"))
                    {
                        return m_MediaDescriptions[i].DirectionRecursive;
                    }
                }

                return SessionDirection.unknown;
            }
            // A write sets the first audio block's own attribute and leaves the session level
            // untouched. Only when no audio block exists does the value go to the session level.
            // Setting unknown on an audio block removes its attribute, so later reads fall back to
            // the session level.
            set
            {
                for (int i = 0; i < m_MediaDescriptions.Count; i++)
                {
                    if (m_MediaDescriptions[i].NameAndTransportAddress.Media.Equals("audio"))
                    {
                        m_MediaDescriptions[i].Direction = value;
                        return;
                    }
                }

                // if not exists set at session level

                SessionLevelDirection = value;
            }
        }

        /// <summary>
        /// Write-only. It changes the address of every session-level c= entry and leaves network
        /// types, address types and all media-level c= entries as they are. With no session-level
        /// entries, nothing changes.
        /// </summary>
        public string ConnectionAddress
        {
            set
            {
                for (int i = 0; i < m_ConnectionInformations.Count; i++)
                    m_ConnectionInformations[i].ConnectionAddress = value;
            }
        }

        /// <summary>
        /// Both properties return new arrays, but the elements are the same objects this
        /// description holds, so changing an element changes the description.
        /// </summary>
        public ConnectionData[] ConnectionInformation { get { return m_ConnectionInformations.ToArray(); } }
        public MediaDescription[] MediaDescriptions { get { return m_MediaDescriptions.ToArray(); } }

        /// <summary>
        /// Writes the fields in the same section order the parser expects, with each line ending in
        /// CRLF, so the output ends with "\r\n" and the string constructor accepts it. A null
        /// origin or session name is written as an empty value.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(128);

            sb.AppendFormat("v={0}\r\n", m_ProtocolVersion);
            sb.AppendFormat("o={0}\r\n", m_OwnerAndSessionId);
            sb.AppendFormat("s={0}\r\n", m_SessionName);
            for (int i = 0; i < m_SessionInformations.Count; i++) sb.AppendFormat("i={0}\r\n", m_SessionInformations[i]);
            for (int i = 0; i < m_UriOfDescriptions.Count; i++) sb.AppendFormat("u={0}\r\n", m_UriOfDescriptions[i]);
            for (int i = 0; i < m_EmailAddresses.Count; i++) sb.AppendFormat("e={0}\r\n", m_EmailAddresses[i]);
            for (int i = 0; i < m_PhoneNumbers.Count; i++) sb.AppendFormat("p={0}\r\n", m_PhoneNumbers[i]);
            for (int i = 0; i < m_ConnectionInformations.Count; i++) sb.AppendFormat("c={0}\r\n", m_ConnectionInformations[i]);
            for (int i = 0; i < m_BandwithInformations.Count; i++) sb.AppendFormat("b={0}\r\n", m_BandwithInformations[i]);
            // Time and media blocks format their own lines, including their t=/r= or m= prefixes
            // and CRLF endings.
            for (int i = 0; i < m_TimeDescriptions.Count; i++) sb.Append(m_TimeDescriptions[i]);
            for (int i = 0; i < m_TimeZoneAdjustments.Count; i++) sb.AppendFormat("z={0}\r\n", m_TimeZoneAdjustments[i]);
            for (int i = 0; i < m_EncryptionKeys.Count; i++) sb.AppendFormat("k={0}\r\n", m_EncryptionKeys[i]);
            for (int i = 0; i < m_SessionAttributes.Count; i++) sb.AppendFormat("a={0}\r\n", m_SessionAttributes[i]);

            for (int i = 0; i < m_MediaDescriptions.Count; i++) sb.Append(m_MediaDescriptions[i]);


            return sb.ToString();
        }

        /// <summary>
        /// Uses UTF-8, the same encoding the byte-array constructor decodes.
        /// </summary>
        public byte[] ToBytes()
        {
            return Encoding.UTF8.GetBytes(this.ToString());
        }

        /// <summary>
        /// Replaces this description's content with a deep copy of sdp's content. It keeps this
        /// instance's own origin and raises its version by one instead of taking sdp's origin: an
        /// origin at version 3 becomes version 4, and user name, session id and address stay.
        /// Copied media blocks are re-parented to this instance. sdp must not be this instance,
        /// because the lists are cleared before they are read.
        /// </summary>
        public void Update(SessionDescription sdp)
        {
            m_ProtocolVersion = sdp.m_ProtocolVersion;
            m_OwnerAndSessionId.Version = m_OwnerAndSessionId.Version + 1;
            m_SessionName = sdp.m_SessionName;

            m_SessionInformations.Clear();
            m_UriOfDescriptions.Clear();
            m_EmailAddresses.Clear();
            m_PhoneNumbers.Clear();
            m_ConnectionInformations.Clear();
            m_BandwithInformations.Clear();
            m_TimeDescriptions.Clear();
            m_TimeZoneAdjustments.Clear();
            m_EncryptionKeys.Clear();
            m_SessionAttributes.Clear();
            m_MediaDescriptions.Clear();

            // The lists are cleared and refilled in place, so arrays returned earlier by
            // ConnectionInformation or MediaDescriptions still hold the old objects.
            for (int i = 0; i < sdp.m_SessionInformations.Count; i++) m_SessionInformations.Add(sdp.m_SessionInformations[i]);
            for (int i = 0; i < sdp.m_UriOfDescriptions.Count; i++) m_UriOfDescriptions.Add(sdp.m_UriOfDescriptions[i]);
            for (int i = 0; i < sdp.m_EmailAddresses.Count; i++) m_EmailAddresses.Add(sdp.m_EmailAddresses[i]);
            for (int i = 0; i < sdp.m_PhoneNumbers.Count; i++) m_PhoneNumbers.Add(sdp.m_PhoneNumbers[i]);
            for (int i = 0; i < sdp.m_ConnectionInformations.Count; i++) m_ConnectionInformations.Add(new ConnectionData(sdp.m_ConnectionInformations[i]));
            for (int i = 0; i < sdp.m_BandwithInformations.Count; i++) m_BandwithInformations.Add(sdp.m_BandwithInformations[i]);
            for (int i = 0; i < sdp.m_TimeDescriptions.Count; i++) m_TimeDescriptions.Add(new TimeDescription(sdp.m_TimeDescriptions[i]));
            for (int i = 0; i < sdp.m_TimeZoneAdjustments.Count; i++) m_TimeZoneAdjustments.Add(sdp.m_TimeZoneAdjustments[i]);
            for (int i = 0; i < sdp.m_EncryptionKeys.Count; i++) m_EncryptionKeys.Add(sdp.m_EncryptionKeys[i]);
            for (int i = 0; i < sdp.m_SessionAttributes.Count; i++) m_SessionAttributes.Add(new Attribute(sdp.m_SessionAttributes[i]));
            for (int i = 0; i < sdp.m_MediaDescriptions.Count; i++) m_MediaDescriptions.Add(new MediaDescription(this, sdp.m_MediaDescriptions[i]));
        }

        public void SetBlackHole()
        {
            for (int i = 0; i < m_ConnectionInformations.Count; i++)
                m_ConnectionInformations[i].ConnectionAddress = "0.0.0.0";

            for (int i = 0; i < m_MediaDescriptions.Count; i++) m_MediaDescriptions[i].SetBlackHole();

        }



        /// <summary>
        /// One a= line held as its raw value after the prefix. Every flag compares the whole value
        /// exactly, so "sendrecv" matches but "sendrecv " or "SendRecv" does not. A value that is
        /// none of the known keywords is kept and written back unchanged.
        /// </summary>
        public class Attribute
        {
            protected string m_RawValue;

            internal Attribute(string aLine)
            {
                m_RawValue = aLine;
            }

            internal Attribute(Attribute initial)
            {
                m_RawValue = initial.m_RawValue;
            }

            public override string ToString()
            {
                return m_RawValue;
            }

            /// <summary>
            /// True when the value is any of the four direction keywords. The setters use it to
            /// find the attribute to overwrite or remove.
            /// </summary>
            public bool IsDirection
            {
                get
                {
                    return IsDirectionInactive || IsDirectionReceiveOnly || IsDirectionSendOnly || IsDirectionSendReceive;
                }
            }

            public bool IsDirectionSendReceive
            {
                get { return m_RawValue.Equals("sendrecv"); }
                // Setting true overwrites the raw value with the keyword. Setting false does
                // nothing, so clearing a flag means removing the attribute instead.
                set { if (value) m_RawValue = "sendrecv"; }
            }

            public bool IsDirectionInactive
            {
                get { return m_RawValue.Equals("inactive"); }
                set { if (value) m_RawValue = "inactive"; }
            }

            public bool IsDirectionSendOnly
            {
                get { return m_RawValue.Equals("sendonly"); }
                set { if (value) m_RawValue = "sendonly"; }
            }

            public bool IsDirectionReceiveOnly
            {
                get { return m_RawValue.Equals("recvonly"); }
                set { if (value) m_RawValue = "recvonly"; }
            }

            /// <summary>
            /// RTP symmetry values carry a direction: prefix, so they never match the plain
            /// direction keywords, and the two kinds of attribute are found independently.
            /// </summary>
            public bool IsRtpSymmetry
            {
                get
                {
                    return IsRtpActive || IsRtpBoth || IsRtpPassive;
                }
            }

            public bool IsRtpActive
            {
                get { return m_RawValue.Equals("direction:active"); }
                set { if (value) m_RawValue = "direction:active"; }
            }

            public bool IsRtpPassive
            {
                get { return m_RawValue.Equals("direction:passive"); }
                set { if (value) m_RawValue = "direction:passive"; }
            }

            public bool IsRtpBoth
            {
                get { return m_RawValue.Equals("direction:both"); }
                set { if (value) m_RawValue = "direction:both"; }
            }
        }

        /// <summary>
        /// Parsed o= line: user name, session id, version, network type, address type and address.
        /// ToString joins them with single spaces in that order, so a parsed origin formats back to
        /// the same six fields.
        /// </summary>
        public class Origin
        {
            string m_UserName;
            long m_SessionId;
            long m_Version;
            string m_NetworkType;
            string m_AddressType;
            string m_Address;

            internal Origin() { }

            internal Origin(Origin initial)
            {
                m_UserName = initial.m_UserName;
                m_SessionId = initial.m_SessionId;
                m_Version = initial.m_Version;
                m_NetworkType = initial.m_NetworkType;
                m_AddressType = initial.m_AddressType;
                m_Address = initial.m_Address;
            }

            /// <summary>
            /// Returns null instead of throwing on any failure, including a null line or a
            /// non-numeric id or version, because the catch covers the whole parse.
            /// </summary>
            internal static Origin CreateInstance(string oLine)
            {
                Origin origin = new Origin();

                try
                {
                    // Splits on single spaces without dropping empty entries, so two adjacent
                    // spaces add an empty field and change the count.
                    string[] split = oLine.Split(new char[] { ' ' });

                    // Exactly six fields are required, so a trailing space, which adds a seventh,
                    // empty field, makes the line fail.
                    if (split.Length != 6) return null;

                    origin.m_UserName = split[0];
                    // long.Parse throws on non-numeric or out-of-range text, and the catch turns
                    // that into null.
                    origin.m_SessionId = long.Parse(split[1]);
                    origin.m_Version = long.Parse(split[2]);
                    origin.m_NetworkType = split[3];
                    origin.m_AddressType = split[4];
                    origin.m_Address = split[5];
                }
                catch { return null; }

                return origin;
            }


            public string UserName
            {
                get { return m_UserName; }
                set { m_UserName = value; }
            }

            public long SessionId
            {
                get { return m_SessionId; }
                set { m_SessionId = value; }
            }

            public long Version
            {
                get { return m_Version; }
                set { m_Version = value; }
            }

            public string NetworkType
            {
                get { return m_NetworkType; }
                set { m_NetworkType = value; }
            }

            public string AddressType
            {
                get { return m_AddressType; }
                set { m_AddressType = value; }
            }

            public string Address
            {
                get { return m_Address; }
                set { m_Address = value; }
            }

            public override string ToString()
            {
                return string.Format("{0} {1} {2} {3} {4} {5}", m_UserName, m_SessionId, m_Version, m_NetworkType, m_AddressType, m_Address);
            }
        }

        /// <summary>
        /// Parsed m= line: media type, port, transport and the remaining format list. Port and
        /// formats are kept as text and are not validated.
        /// </summary>
        public class MediaAnnoucement
        {
            string m_Media;
            string m_Port;
            string m_Transport;
            string m_FmtList;

            internal MediaAnnoucement() { }

            internal MediaAnnoucement(MediaAnnoucement initial)
            {
                m_Media = initial.m_Media;
                m_Port = initial.m_Port;
                m_Transport = initial.m_Transport;
                m_FmtList = initial.m_FmtList;
            }

            /// <summary>
            /// Splits on spaces, dropping empty entries, and needs at least media, port and
            /// transport. Example: "audio 49170 RTP/AVP 0 8" gives media audio, port 49170,
            /// transport RTP/AVP and format list "0 8". Fewer than three fields, or a null line,
            /// gives null.
            /// </summary>
            internal static MediaAnnoucement CreateInstance(string mLine)
            {
                MediaAnnoucement mediaAnnoucement = new MediaAnnoucement();

                try
                {
                    string[] split = mLine.Split(new char[] { ' '}, StringSplitOptions.RemoveEmptyEntries);

                    if (split.Length < 3) return null;

                    mediaAnnoucement.m_Media = split[0];
                    mediaAnnoucement.m_Port = split[1];
                    mediaAnnoucement.m_Transport = split[2];

                    // Formats after the third field are rejoined with single spaces, so runs of
                    // spaces in the input come out as one.
                    if (split.Length > 3)
						mediaAnnoucement.m_FmtList = String.Join(" ", split, 3, split.Length - 3);
					else mediaAnnoucement.m_FmtList = string.Empty;
                }
                catch { return null; }

                return mediaAnnoucement;
            }

            public string Media { get { return m_Media; } }

            /// <summary>
            /// With an empty format list, the output ends in a space, as in "audio 49170 RTP/AVP ".
            /// The parser drops that empty entry when the line is read again.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0} {1} {2} {3}", m_Media, m_Port, m_Transport, m_FmtList);
            }
        }

        /// <summary>
        /// Parsed c= line: network type, address type and connection address, all kept as text.
        /// </summary>
        public class ConnectionData
        {
            string m_NetworkType;
            string m_AddressType;
            string m_ConnectionAddress;

            internal ConnectionData() { }

            internal ConnectionData(ConnectionData initial)
            {
                m_NetworkType = initial.m_NetworkType;
                m_AddressType = initial.m_AddressType;
                m_ConnectionAddress = initial.m_ConnectionAddress;
            }

            public string ConnectionAddress
            {
                get { return m_ConnectionAddress; }
                set { m_ConnectionAddress = value; }
            }

            public string AddressType
            {
                get { return m_AddressType; }
                set { m_AddressType = value; }
            }

            public string NetworkType
            {
                get { return m_NetworkType; }
                set { m_NetworkType = value; }
            }

            /// <summary>
            /// Needs at least three single-space-separated fields. Fields after the third are
            /// ignored and are not written back by ToString, and two adjacent spaces shift the
            /// fields, because empty entries are kept. A null line gives null through the catch.
            /// </summary>
            internal static ConnectionData CreateInstance(string cLine)
            {
                ConnectionData connectionData = new ConnectionData();

                try
                {
                    string[] split = cLine.Split(new char[] {' '});

                    if (split.Length < 3) return null;

                    connectionData.m_NetworkType = split[0];
                    connectionData.m_AddressType = split[1];
                    connectionData.m_ConnectionAddress = split[2];
                }
                catch { return null; }

                return connectionData;
            }

            public override string ToString()
            {
                return string.Format("{0} {1} {2}", m_NetworkType, m_AddressType, m_ConnectionAddress);
            }
        }

        /// <summary>
        /// One m= block with its own titles, connection data, bandwidth, keys and attributes. It
        /// keeps a reference to the owning SessionDescription so the recursive direction and
        /// symmetry getters can fall back to session-level attributes. Copies must therefore be
        /// given their new owner.
        /// </summary>
        public class MediaDescription
        {
            SessionDescription m_Session;
            MediaAnnoucement m_NameAndTransportAddress;
            List<string> m_Titles;
            List<ConnectionData> m_ConnectionInformations;
            List<string> m_BandwidthInformations;
            List<string> m_EncryptionKeys;
            List<Attribute> m_MediaAttributes;

            /// <summary>
            /// Leaves m_Session and m_NameAndTransportAddress null; CreateInstance and the copy
            /// constructor fill both.
            /// </summary>
            internal MediaDescription()
            {
                m_Titles = new List<string>();
                m_ConnectionInformations = new List<ConnectionData>();
                m_BandwidthInformations = new List<string>();
                m_EncryptionKeys = new List<string>();
                m_MediaAttributes = new List<Attribute>();
            }

            internal MediaDescription(SessionDescription session, MediaDescription initial)
                : this()
            {
                m_Session = session;
                m_NameAndTransportAddress = new MediaAnnoucement(initial.m_NameAndTransportAddress);

                for (int i = 0; i < initial.m_Titles.Count; i++) m_Titles.Add(initial.m_Titles[i]);
                for (int i = 0; i < initial.m_ConnectionInformations.Count; i++) m_ConnectionInformations.Add(new ConnectionData(initial.m_ConnectionInformations[i]));
                for (int i = 0; i < initial.m_BandwidthInformations.Count; i++) m_BandwidthInformations.Add(initial.m_BandwidthInformations[i]);
                for (int i = 0; i < initial.m_EncryptionKeys.Count; i++) m_EncryptionKeys.Add(initial.m_EncryptionKeys[i]);
                for (int i = 0; i < initial.m_MediaAttributes.Count; i++) m_MediaAttributes.Add(new Attribute(initial.m_MediaAttributes[i]));
            }

            /// <summary>
            /// Returns null when the m= value has fewer than three fields, which makes the session
            /// parser stop.
            /// </summary>
            internal static MediaDescription CreateInstance(SessionDescription session, string mLine)
            {
                MediaDescription md = new MediaDescription();
                md.m_Session = session;
                md.m_NameAndTransportAddress = MediaAnnoucement.CreateInstance(mLine);

                if (md.m_NameAndTransportAddress == null) return null;

                return md;
            }

            /// <summary>
            /// AddConnectionInformation is the only adder that can report false; the others always
            /// return true.
            /// </summary>
            internal bool AddTitle(string iLine)
            {
                m_Titles.Add(iLine);
                return true;
            }

            /// <summary>
            /// Returns false, and adds nothing, when the c= value has fewer than three fields.
            /// </summary>
            internal bool AddConnectionInformation(string cLine)
            {
                ConnectionData cd = ConnectionData.CreateInstance(cLine);
                if (cd == null) return false;

                m_ConnectionInformations.Add(cd);
                return true;
            }

            internal bool AddBandwidthInformation(string bLine)
            {
                m_BandwidthInformations.Add(bLine);
                return true;
            }

            internal bool AddEncryptionKey(string kLine)
            {
                m_EncryptionKeys.Add(kLine);
                return true;
            }

            internal bool AddMediaAttribute(string aLine)
            {
                m_MediaAttributes.Add(new Attribute(aLine));
                return true;
            }

            /// <summary>
            /// Gives the media-level direction if this block has one, otherwise the owning
            /// session's direction. Example: a block with no direction attribute, in a session with
            /// a=recvonly, reports recvonly.
            /// </summary>
            public SessionDirection DirectionRecursive
            {
                get
                {
                    for (int i = 0; i < m_MediaAttributes.Count; i++)
                    {
                        if (m_MediaAttributes[i].IsDirection)
                        {
                            if (m_MediaAttributes[i].IsDirectionInactive) return SessionDirection.inactive;
                            if (m_MediaAttributes[i].IsDirectionReceiveOnly) return SessionDirection.recvonly;
                            if (m_MediaAttributes[i].IsDirectionSendOnly) return SessionDirection.sendonly;
                            if (m_MediaAttributes[i].IsDirectionSendReceive) return SessionDirection.sendrecv;
                        }
                    }

                    // m_Session is set by both CreateInstance and the copy constructor, so blocks
                    // made those ways have an owner to fall back to.
                    return m_Session.SessionLevelDirection;
                }
            }

            /// <summary>
            /// Reads only this block's own attributes: unknown means the block has none, even when
            /// the session sets one. The setter follows the same overwrite-first, append-if-none,
            /// remove-first-for-unknown rule as the session-level setter.
            /// </summary>
            public SessionDirection Direction
            {
                get
                {
                    for (int i = 0; i < m_MediaAttributes.Count; i++)
                    {
                        if (m_MediaAttributes[i].IsDirection)
                        {
                            if (m_MediaAttributes[i].IsDirectionInactive) return SessionDirection.inactive;
                            if (m_MediaAttributes[i].IsDirectionReceiveOnly) return SessionDirection.recvonly;
                            if (m_MediaAttributes[i].IsDirectionSendOnly) return SessionDirection.sendonly;
                            if (m_MediaAttributes[i].IsDirectionSendReceive) return SessionDirection.sendrecv;
                        }
                    }

                    return SessionDirection.unknown;
                }
                set
                {
                    switch (value)
                    {
                        // Only the first direction attribute is removed, and any later one then
                        // becomes the value read.
                        case SessionDirection.unknown:
                            for (int i = 0; i < m_MediaAttributes.Count; i++)
                            {
                                if (m_MediaAttributes[i].IsDirection)
                                {
                                    m_MediaAttributes.RemoveAt(i);
                                    return;
                                }
                            }
                            break;

                        case SessionDirection.sendrecv:
                            for (int i = 0; i < m_MediaAttributes.Count; i++)
                            {
                                if (m_MediaAttributes[i].IsDirection)
                                {
                                    m_MediaAttributes[i].IsDirectionSendReceive = true;
                                    return;
                                }
                            }
                            Attribute sendrecv = new Attribute(string.Empty);
                            sendrecv.IsDirectionSendReceive = true;
                            m_MediaAttributes.Add(sendrecv);
                            break;

                        case SessionDirection.sendonly:
                            for (int i = 0; i < m_MediaAttributes.Count; i++)
                            {
                                if (m_MediaAttributes[i].IsDirection)
                                {
                                    m_MediaAttributes[i].IsDirectionSendOnly = true;
                                    return;
                                }
                            }
                            Attribute sendonly = new Attribute(string.Empty);
                            sendonly.IsDirectionSendOnly = true;
                            m_MediaAttributes.Add(sendonly);
                            break;

                        case SessionDirection.recvonly:
                            for (int i = 0; i < m_MediaAttributes.Count; i++)
                            {
                                if (m_MediaAttributes[i].IsDirection)
                                {
                                    m_MediaAttributes[i].IsDirectionReceiveOnly = true;
                                    return;
                                }
                            }
                            Attribute recvonly = new Attribute(string.Empty);
                            recvonly.IsDirectionReceiveOnly = true;
                            m_MediaAttributes.Add(recvonly);
                            break;

                        case SessionDirection.inactive:
                            for (int i = 0; i < m_MediaAttributes.Count; i++)
                            {
                                if (m_MediaAttributes[i].IsDirection)
                                {
                                    m_MediaAttributes[i].IsDirectionInactive = true;
                                    return;
                                }
                            }
                            Attribute inactive = new Attribute(string.Empty);
                            inactive.IsDirectionInactive = true;
                            m_MediaAttributes.Add(inactive);
                            break;
                    }
                }
            }

            /// <summary>
            /// RTP symmetry of this block, falling back to the owning session's value when the
            /// block has no direction:active, direction:passive or direction:both attribute.
            /// </summary>
            public RtpSymmetryDirection RtpSymetryRecursive
            {
                get
                {
                    for (int i = 0; i < m_MediaAttributes.Count; i++)
                    {
                        if (m_MediaAttributes[i].IsRtpSymmetry)
                        {
                            if (m_MediaAttributes[i].IsRtpActive) return RtpSymmetryDirection.active;
                            if (m_MediaAttributes[i].IsRtpPassive) return RtpSymmetryDirection.passive;
                            if (m_MediaAttributes[i].IsRtpBoth) return RtpSymmetryDirection.both;
                        }
                    }

                    return m_Session.SessionLevelRtpSymmetry;
                }
            }

            /// <summary>
            /// Block-only view of RTP symmetry, with a setter that overwrites, appends or removes
            /// the first symmetry attribute in the same way as the session-level setter.
            /// </summary>
            public RtpSymmetryDirection RtpSymmetry
            {
                get
                {
                    for (int i = 0; i < m_MediaAttributes.Count; i++)
                    {
                        if (m_MediaAttributes[i].IsRtpSymmetry)
                        {
                            if (m_MediaAttributes[i].IsRtpActive) return RtpSymmetryDirection.active;
                            if (m_MediaAttributes[i].IsRtpPassive) return RtpSymmetryDirection.passive;
                            if (m_MediaAttributes[i].IsRtpBoth) return RtpSymmetryDirection.both;
                        }
                    }

                    return RtpSymmetryDirection.unknown;
                }
                set
                {
                    switch (value)
                    {
                        case RtpSymmetryDirection.unknown:
                            for (int i = 0; i < m_MediaAttributes.Count; i++)
                            {
                                if (m_MediaAttributes[i].IsRtpSymmetry)
                                {
                                    m_MediaAttributes.RemoveAt(i);
                                    return;
                                }
                            }
                            break;

                        case RtpSymmetryDirection.active:
                            for (int i = 0; i < m_MediaAttributes.Count; i++)
                            {
                                if (m_MediaAttributes[i].IsRtpSymmetry)
                                {
                                    m_MediaAttributes[i].IsRtpActive = true;
                                    return;
                                }
                            }
                            Attribute active = new Attribute(string.Empty);
                            active.IsRtpActive = true;
                            m_MediaAttributes.Add(active);
                            break;

                        case RtpSymmetryDirection.passive:
                            for (int i = 0; i < m_MediaAttributes.Count; i++)
                            {
                                if (m_MediaAttributes[i].IsRtpSymmetry)
                                {
                                    m_MediaAttributes[i].IsRtpPassive = true;
                                    return;
                                }
                            }
                            Attribute passive = new Attribute(string.Empty);
                            passive.IsRtpPassive = true;
                            m_MediaAttributes.Add(passive);
                            break;

                        case RtpSymmetryDirection.both:
                            for (int i = 0; i < m_MediaAttributes.Count; i++)
                            {
                                if (m_MediaAttributes[i].IsRtpSymmetry)
                                {
                                    m_MediaAttributes[i].IsRtpBoth = true;
                                    return;
                                }
                            }
                            Attribute both = new Attribute(string.Empty);
                            both.IsRtpBoth = true;
                            m_MediaAttributes.Add(both);
                            break;
                    }
                }
            }

            public ConnectionData[] ConnectionInformation { get { return m_ConnectionInformations.ToArray(); } }
            public MediaAnnoucement NameAndTransportAddress { get { return m_NameAndTransportAddress; } }

            /// <summary>
            /// Formats the m= line, then the block's other lines in the order the parser accepts
            /// them, each ending in CRLF.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder(128);

                sb.AppendFormat("m={0}\r\n", m_NameAndTransportAddress);
                for (int i = 0; i < m_Titles.Count; i++) sb.AppendFormat("i={0}\r\n", m_Titles[i]);
                for (int i = 0; i < m_ConnectionInformations.Count; i++) sb.AppendFormat("c={0}\r\n", m_ConnectionInformations[i]);
                for (int i = 0; i < m_BandwidthInformations.Count; i++) sb.AppendFormat("b={0}\r\n", m_BandwidthInformations[i]);
                for (int i = 0; i < m_EncryptionKeys.Count; i++) sb.AppendFormat("k={0}\r\n", m_EncryptionKeys[i]);
                for (int i = 0; i < m_MediaAttributes.Count; i++) sb.AppendFormat("a={0}\r\n", m_MediaAttributes[i]);


                return sb.ToString();
            }

            
            public void SetBlackHole()
            {
                for (int i = 0; i < m_ConnectionInformations.Count; i++)
                    m_ConnectionInformations[i].ConnectionAddress = "0.0.0.0";
            }

        }






        /// <summary>
        /// One t= line with the r= lines that follow it, all kept as raw text without validation.
        /// </summary>
        public class TimeDescription
        {
            string m_SessionActive;
            List<string> m_RepeatTimes;

            internal TimeDescription()
            {
                m_RepeatTimes = new List<string>();
            }

            internal TimeDescription(TimeDescription initial)
                : this()
            {
                m_SessionActive = initial.m_SessionActive;

                for (int i = 0; i < initial.m_RepeatTimes.Count; i++) m_RepeatTimes.Add(initial.m_RepeatTimes[i]);
            }

            /// <summary>
            /// Stores the raw value and never returns null, which is why the parser uses the result
            /// unchecked.
            /// </summary>
            internal static TimeDescription CreateInstance(string tLine)
            {
                TimeDescription timeDescription = new TimeDescription();
                timeDescription.m_SessionActive = tLine;
                return timeDescription;
            }

            internal void AddRepeat(string rLine)
            {
                m_RepeatTimes.Add(rLine);
            }


            /// <summary>
            /// Writes the t= line first, then each r= line, matching the order in which the parser
            /// reads them.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder(128);

                // r=  (zero or more repeat times)

                sb.AppendFormat("t={0}\r\n", m_SessionActive);
                for (int i = 0; i < m_RepeatTimes.Count; i++) sb.AppendFormat("r={0}\r\n", m_RepeatTimes[i]);

                return sb.ToString();
            }
        }





    }
}
