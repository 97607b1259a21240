/*
 * Defines a login message carrying one account string, and a pinger that measures round-trip time
 * to a host with raw ICMP echo requests on background threads. NewPing starts a coordinating
 * thread that turns the target into an IPv4 endpoint, launches one worker thread per requested
 * echo, and polls their shared contexts every 10 ms until all have finished or a 2000 ms deadline
 * forces them closed. Each worker builds a 32-byte echo packet with a one's complement checksum,
 * sends it, and waits about 1000 ms for a packet from the target address. Callers poll isDone and
 * averagePingTime, which gives -1 while running or after resolution fails. In host-name mode a
 * watchdog thread ends a DNS lookup that has not finished after about 4 seconds.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLROREL.Network
{
    /// <summary>
    /// Carries one account string; Deserialize must read fields in the same order and types that
    /// Serialize writes them, so any new field has to be added to both.
    /// </summary>
    public class LoginMsg : MessageBase
    {
        static public short MsgId = (short)MessageID.LoginMsg;
        public string account;
        public override void Deserialize(NetworkReader reader)
        {
            account = reader.ReadString();
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(account);
        }
    }

    /// <summary>
    /// this class used to stat ping on Unity3d platform
    /// </summary>
    public class Ping
    {
        /// <summary>
        /// Chooses how PingThread turns targetHostName into an endpoint: true parses it as an IP
        /// literal, false resolves it through DNS and also starts the DNSDeamon watchdog.
        /// </summary>
        private bool bIPMode = false;

        /// <summary>
        /// Size of the buffer each worker reads replies into; replies are only checked for their
        /// sender, never parsed.
        /// </summary>
        const int receiveSize = 256;
        /// <summary>
        /// Holds the resolution-finished flag; the instance dpc is also the lock object, so
        /// PingThread setting the flag and DNSDeamon testing it cannot interleave.
        /// </summary>
        class BoolLockHelper
        {
            public bool bFinish = false;
        }
        BoolLockHelper dpc = new BoolLockHelper();
        /// <summary>
        /// In-memory form of an ICMP header plus payload; Serialize lays the fields out in
        /// declaration order as 8 header bytes followed by Data.
        /// </summary>
        public class IcmpPacket
        {
            // byte 0.    
            public byte Type;       // Type.    
            // byte 1.    
            public byte SubCode;    // Sub code.    
            // byte 2, 3, big endian.    
            public ushort CheckSum; // (ICMP packet) checksum    
            // byte 4, 5, big endian.    
            public ushort Identifier;   // identifier.    
            // byte 6, 7, big endian.    
            public ushort SequenceNumber;   // sequence number.    
            // byte 8, ...    
            public byte[] Data;     // Data.    
        }

        public class StateObject
        {
            public Socket workSocket;
            public byte[] buffer = new byte[256];
            public StringBuilder sb = new StringBuilder();
        }

        private const int SOCKET_ERROR = -1;
        private const int ICMP_ECHO = 8;
        /// <summary>
        /// Used as the socket send and receive timeout, the per-echo wait limit, the result
        /// recorded for an echo that fails or gets no reply, and the sleep step in DNSDeamon.
        /// </summary>
        private const int TIMEOUTMS = 1000;
        /// <summary>
        /// Number of echo requests sent in parallel; InternalStartPing clamps it to at least 1.
        /// </summary>
        private int targetPingCount = 0;
        public string targetHostName;
        /// <summary>
        /// Written by PingThread or OnDNSFailed and read through averagePingTime once isDone is
        /// true.
        /// </summary>
        private int _averagePingTime = 0;
        /// <summary>
        /// return the average ping time.
        /// -1 if ping not finish and facing error
        /// </summary>
        public int averagePingTime
        {
            // isDone starts true so the first start call is accepted. OnDNSFailed stores -1 and
            // sets isDone, so -1 comes back both while running and after a failure; a completed
            // run returns the mean in milliseconds.
            get{
            if (isDone)
                return _averagePingTime;
            return -1;
            }
        }
        /// <summary>
        /// true when the ping has finished
        /// </summary>
        public bool isDone = true;
        /// <summary>
        /// Milliseconds GetHostIPEndPointByName_ipv4 waits for a DNS lookup before treating the
        /// host as unresolvable.
        /// </summary>
        private const int DNSTIMEOUT = 5000;

        /// <summary>
        /// The constructor is private, so instances come only from NewPing, which starts the ping
        /// at once.
        /// </summary>
        private Ping()
        {
        }

        /// <summary>
        /// serialize a icmp packet struct
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="Buffer"></param>
        /// <param name="PacketSize"></param>
        /// <param name="PingData"></param>
        /// <returns></returns>
        public static int Serialize(IcmpPacket packet, byte[] Buffer, int PacketSize, int PingData)
        {
            // Writes Type, SubCode, CheckSum, Identifier and SequenceNumber as 1+1+2+2+2 = 8
            // bytes, then the first PingData bytes of Data, advancing cbReturn past each; with
            // PingData 24 the total is 32. A total different from PacketSize returns -1, while a
            // Buffer too short or a Data shorter than PingData makes Array.Copy throw instead.
            int cbReturn = 0;

            // serialize the struct    
            byte[] b_type = new byte[1];
            b_type[0] = (packet.Type);

            byte[] b_code = new byte[1];
            b_code[0] = (packet.SubCode);

            // BitConverter uses the machine's byte order for these fields; ConstructIcmpPacket
            // reads the words back with the same converter, so the checksum is summed over exactly
            // the bytes that are sent.
            byte[] b_cksum = BitConverter.GetBytes(packet.CheckSum);
            byte[] b_id = BitConverter.GetBytes(packet.Identifier);
            byte[] b_seq = BitConverter.GetBytes(packet.SequenceNumber);

            // 8.    
            Array.Copy(b_type, 0, Buffer, cbReturn, b_type.Length);
            cbReturn += b_type.Length;

            // 8.    
            Array.Copy(b_code, 0, Buffer, cbReturn, b_code.Length);
            cbReturn += b_code.Length;

            // 8 + 8 + 16 = 32.    
            Array.Copy(b_cksum, 0, Buffer, cbReturn, b_cksum.Length);
            cbReturn += b_cksum.Length;

            // 32 + 16 = 48.    
            Array.Copy(b_id, 0, Buffer, cbReturn, b_id.Length);
            cbReturn += b_id.Length;

            // 48 + 16 = 64.    
            Array.Copy(b_seq, 0, Buffer, cbReturn, b_seq.Length);
            cbReturn += b_seq.Length;

            Array.Copy(packet.Data, 0, Buffer, cbReturn, PingData);
            cbReturn += PingData;

            if (cbReturn != PacketSize)
                return -1;
            return cbReturn;
        }

        /// <summary>
        /// caculate check sum
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static ushort checksum(ushort[] buffer, int size)
        {
            // Adds the first size 16-bit words into an int, folds the carries back into the low 16
            // bits twice because the first fold can carry again, and returns the one's complement.
            // Example: a sum of 0x12345 folds to 0x1 + 0x2345 = 0x2346, the second fold adds 0,
            // and the result is 0xDCB9. A size of 0 returns 0xFFFF.
            int cksum = 0;
            int counter = 0;
            while (size > 0)
            {
                cksum += buffer[counter];
                counter += 1;
                size -= 1;
            }
            cksum = (cksum >> 16) + (cksum & 0xffff);
            cksum += (cksum >> 16);
            ushort result = (ushort)(~cksum);
            return result;
        }
        /// <summary>
        /// Matches Dns.GetHostEntry so the lookup can run through BeginInvoke and be waited on with
        /// a timeout.
        /// </summary>
        private delegate System.Net.IPHostEntry GetHostEntryHandler(string ip);
        /// <summary>
        /// Returns the host name found for ip, or ip itself when the lookup does not finish within
        /// timeout milliseconds or throws; a lookup that times out is not cancelled, only no longer
        /// waited for.
        /// </summary>
        public string GetReverseDNS(string ip, int timeout)
        {
            try
            {
                GetHostEntryHandler callback = new GetHostEntryHandler(System.Net.Dns.GetHostEntry);
                IAsyncResult result = callback.BeginInvoke(ip, null, null);

                // Wait for arrival    
                if (result.AsyncWaitHandle.WaitOne(timeout, false))
                    return callback.EndInvoke(result).HostName;
                else
                    return ip;
            }
            catch (Exception)
            {
                return ip;
            }
        }

        /// <summary>
        /// giving a host name and timeout inMilseconds
        /// retrigger the ipendpoint
        /// return null if host not reachable or time out.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>

        public System.Net.IPHostEntry GetEndPointFormHostName(string host, int timeout)
        {
            // Same timed wait as GetReverseDNS, but the whole entry is returned, and both a
            // timeout and any exception, such as an unknown host, give null.
            try
            {
                GetHostEntryHandler callback = new GetHostEntryHandler(System.Net.Dns.GetHostEntry);
                IAsyncResult result = callback.BeginInvoke(host, null, null);
                // Wait for arrival    
                if (result.AsyncWaitHandle.WaitOne(timeout, false))
                    return callback.EndInvoke(result);
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves hostName with DNSTIMEOUT and keeps an endpoint for the last IPv4 address in the
        /// list, with port 0 since ICMP has no ports; IPv6-only results, a timeout or a failed
        /// lookup give null, which PingThread treats as a resolution failure.
        /// </summary>
        System.Net.IPEndPoint GetHostIPEndPointByName_ipv4(string hostName)
        {
            System.Net.IPHostEntry entry = GetEndPointFormHostName(hostName, DNSTIMEOUT);
            if (entry == null) return null;

            System.Net.IPEndPoint ip = null;

            for (int i = 0; i < entry.AddressList.Length; i++)
            {
                if ((entry.AddressList[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)) ip = new System.Net.IPEndPoint(entry.AddressList[i], 0); 
            }
            return ip;
        }

        /// <summary>
        /// Uses IP mode, so inHostName must parse with IPAddress.TryParse; a host name here ends
        /// the run with averagePingTime -1. Returns at once, and the caller polls isDone or
        /// averagePingTime on the returned object.
        /// </summary>
        public static Ping NewPing(string inHostName, int pingCount)
        {
            Ping pinger = new Ping();
            pinger.StartPingByIP(inHostName, pingCount);
            return pinger;
        }
        /// <summary>
        /// proceed a new ping
        /// </summary>
        /// <param name="inIPAddress"></param>
        /// <param name="pingCount">ping count</param>
        private void StartPingByIP(string inIPAddress, int pingCount)
        {
            bIPMode = true;
            InternalStartPing(inIPAddress, pingCount);
            

        }
        /// <summary>
        /// proceed a new ping
        /// </summary>
        /// <param name="inHostName"></param>
        /// <param name="pingCount">ping count</param>
        private void StartPingByHostName(string inHostName, int pingCount)
        {
            bIPMode = false;
            InternalStartPing(inHostName, pingCount);
        }
        /// <summary>
        /// Does nothing while a previous run is still going. Otherwise resets the state, clamping
        /// pingCount so that 0 or a negative count sends one echo, and starts PingThread; in
        /// host-name mode a second thread watches that one for a stalled DNS lookup.
        /// </summary>
        private void InternalStartPing(string inHostName, int pingCount)
        {
            if (isDone)
            {
                this.targetHostName = inHostName;
                this.targetPingCount = Math.Max(1, pingCount);
                this.isDone = false;
                // The flag is reset under the same lock DNSDeamon uses, so the new watchdog cannot
                // see a true left over from an earlier run.
                lock (dpc)
                {
                    dpc.bFinish = false;
                }

                System.Threading.Thread pingThread = new System.Threading.Thread(PingThread);
                pingThread.Start();
                if (!bIPMode)
                    new System.Threading.Thread(() => DNSDeamon(pingThread)).Start();
            }

        }
        /// <summary>
        /// just wait 4000 miseconds
        /// if ping process stil not finish, MUST BE DNS PARSE ERR
        /// just end up the dns request thread
        /// </summary>
        /// <param name="inDNSParseThread"></param>
        void DNSDeamon(System.Threading.Thread inDNSParseThread)
        {
            // Sleeps in TIMEOUTMS steps until about 4000 ms have passed by TickCount; the
            // subtraction stays correct when TickCount wraps. The check runs under the dpc lock,
            // so either PingThread has already marked resolution done and nothing happens, or the
            // still-resolving thread is aborted and the run is reported as failed.
            int start = System.Environment.TickCount;
            while (System.Environment.TickCount - start < 4000)
            {
                System.Threading.Thread.Sleep(TIMEOUTMS);
            }
            lock (dpc)
            {
                if (dpc.bFinish == false)
                {
           
                    if (inDNSParseThread != null)
                        inDNSParseThread.Abort();
                    OnDNSFailed();
                }
            }

        }
        /// <summary>
        /// Ends the run with a failure result, after which averagePingTime reports -1; it stops no
        /// thread itself.
        /// </summary>
        void OnDNSFailed()
        {
            this._averagePingTime = -1;
            this.isDone = true;
        }
        //----------------------------------
        //ping host thread
        //----------------------------------
        void PingThread()
        {
            // Runs on its own thread: resolves the endpoint, sets the finished flag so DNSDeamon
            // stands down, then starts one worker per echo and supervises them.
            System.Net.IPEndPoint epServer = null;
            if (bIPMode)
            {
                IPAddress ipAddr;
                if(!IPAddress.TryParse(targetHostName, out ipAddr))
                    OnDNSFailed();
                else
                    epServer = new System.Net.IPEndPoint(ipAddr, 0);
                
            }
            else
                epServer = GetHostIPEndPointByName_ipv4(targetHostName);
            lock (dpc)
            {
                dpc.bFinish = true;
            }
            // Covers both an IP literal that failed to parse and a failed DNS lookup.
            if (epServer == null)
            {
                OnDNSFailed();
                return;
            }
            System.Collections.Generic.List<PingHostContext> hostPingList = new List<PingHostContext>();
            for (int i = 0; i < targetPingCount; i++)
            {
                // Each iteration declares its own phc, so every lambda captures its own context;
                // the context joins the list before its worker starts, so the polling loop sees
                // every one.
                var phc = new PingHostContext();
                hostPingList.Add(phc);

                var pingThread = new System.Threading.Thread(() => StartPingHost(epServer, phc));
                // Stored so ForceFinish can abort a worker that is still blocked.
                phc.thread = pingThread;
                pingThread.Start();
            }

            int startTime = System.Environment.TickCount;

            // Polls every 10 ms. After 2000 ms every context still running is forced to finish
            // with 2000, closing its socket and aborting its thread; contexts that already
            // finished keep their measured time because ForceFinish acts only once.
            while (isDone == false)
            {
                System.Threading.Thread.Sleep(10);
                var currentTime = System.Environment.TickCount;
                var deltaTime = currentTime - startTime;
                if (deltaTime > 2000)
                {
                    foreach (var phc in hostPingList)
                    {
                        lock (phc)
                        {
                            phc.ForceFinish(2000);
                        }
                    }
                }
                int finishCounter = 0;
                foreach(var phc in hostPingList)
                {
                    lock (phc)
                    {
                        if (phc.bFinished)
                            ++finishCounter;
                    }
                }
                // With all workers done, the result is the integer mean of the recorded times,
                // where failures count as TIMEOUTMS and forced ones as 2000. Example: 30, 45 and
                // 2000 sum to 2075, giving 691. isDone is set last so readers see the finished
                // average.
                if (finishCounter == targetPingCount)
                {
                    _averagePingTime = 0;
                    foreach (var phc in hostPingList)
                    {
                        lock (phc)
                        {
                            _averagePingTime += phc.pingTime;
                        }
                    }
                    _averagePingTime = _averagePingTime / hostPingList.Count;
                    isDone = true;
                    return;
                }

            }
        }
        /// <summary>
        /// State shared between one worker and PingThread; both sides take lock(phc) before
        /// touching it.
        /// </summary>
        class PingHostContext
        {
            public System.Threading.Thread thread;
            /// <summary>
            /// close it if thread is aborting
            /// </summary>
            public System.Net.Sockets.Socket client;
            /// <summary>
            /// ping finish or no
            /// </summary>
            public bool bFinished = false;
            /// <summary>
            /// ping time cost
            /// </summary>
            public int pingTime = 0;
            /// <summary>
            /// Only the first call has effect: it records inPingTime, marks the context finished,
            /// closes the socket so a blocked ReceiveFrom returns, and aborts the worker thread.
            /// Later calls, whether from the worker or from the 2000 ms deadline, change nothing.
            /// </summary>
            public void ForceFinish(int inPingTime)
            {
                if (!bFinished)
                {
                    bFinished = true;
                    pingTime = inPingTime;
                    if (client != null)
                    {
                        client.Close();
                        client = null;
                    }
                    if (thread != null)
                    {
                        thread.Abort();
                        thread = null;
                    }
                }
            }
        }
        /// <summary>
        /// Worker entry point: measures one echo, then reports it through ForceFinish, so a result
        /// arriving after the deadline has already stored 2000 is dropped.
        /// </summary>
        void StartPingHost(System.Net.IPEndPoint epServer, PingHostContext phc)
        {
            var rt = PingHost_Sync(epServer, phc);
            lock (phc)
            {
                Debug.Log("StartPingHost:" + epServer.Address + "ping: " + rt);
                phc.ForceFinish(rt);
            }
        }
        /// <summary>
        /// Returns the round trip in milliseconds, or TIMEOUTMS when the packet cannot be built,
        /// the send fails, a read fails or nothing comes back in time.
        /// </summary>
        int PingHost_Sync(System.Net.IPEndPoint epServer, PingHostContext phc)
        {
            int size = 0;
            byte[] packet = ConstructIcmpPacket(ref size);
            if (packet == null)
                return TIMEOUTMS;
            // A raw ICMP socket; it is registered in phc under the lock so the deadline in
            // PingThread can close it.
            System.Net.Sockets.Socket client = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Raw, System.Net.Sockets.ProtocolType.Icmp);
            client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout, TIMEOUTMS);
            client.SendTimeout = TIMEOUTMS;
            client.ReceiveTimeout = TIMEOUTMS;
            lock (phc)
            {
                phc.client = client;
            }

            // Timing starts before the send, so elapse includes the time spent sending.
            int start = System.Environment.TickCount;
            // A send or receive that fails or times out throws; it counts as -1.
            int sent = -1;
            try { sent = client.SendTo(packet, size, System.Net.Sockets.SocketFlags.None, epServer); }
            catch (SocketException) { }
            if (sent == -1)
            {
                client.Close();
                return TIMEOUTMS;
            }

            byte[] buffer = new byte[receiveSize];

            int receiveByte = 0;

            bool bQuit = false;
            int elapse = 0;
            EndPoint eps = new System.Net.IPEndPoint(IPAddress.Any, 0);
            // The raw socket can deliver ICMP packets from any host, so the loop keeps reading
            // until one arrives from the target address; a read that throws, such as on the
            // receive timeout, ends with TIMEOUTMS, as does passing TIMEOUTMS while reading
            // packets from other hosts. Example: the target answers after 35 ms on the first read,
            // so 35 is returned.
            while (!bQuit)
            {
                try { receiveByte = client.ReceiveFrom(buffer, receiveSize, SocketFlags.None, ref eps); }
                catch (SocketException) { receiveByte = -1; }
                elapse = System.Environment.TickCount - start;
                if (receiveByte == -1)
                {
                    elapse = TIMEOUTMS;
                    break;
                }
                else if (receiveByte > 0 && ((System.Net.IPEndPoint)eps).Equals(epServer))
                {
                    elapse = System.Environment.TickCount - start;
                    break;
                }
                else if (elapse > TIMEOUTMS)
                {
                    elapse = TIMEOUTMS; break;
                }
            }

            client.Close();

            Debug.Log("result:" + ((System.Net.IPEndPoint)eps).Address + "ping: " + elapse);
            return elapse;
        }
        // Construct the ICMP packet
        private byte[] ConstructIcmpPacket(ref int size)
        {
            // Construct the packet to send.    
            IcmpPacket packet = new IcmpPacket();
            // Builds a 32-byte echo request in two passes: serialize with CheckSum 0, sum the
            // bytes as 16-bit words, store the checksum, then serialize again into the buffer that
            // is sent; size receives 32, and null is returned if either pass reports a size
            // mismatch.
            packet.Type = ICMP_ECHO;	// type is ECHOREQ (8).    
            packet.SubCode = 0;
            packet.CheckSum = 0;
            packet.Identifier = 45;
            packet.SequenceNumber = 0;
            int PingData = 24;	// sizeof(ECHOREQUEST) = 8 + 32 bits = 8 + 4 = 12*2 = 24 bytes.    
            packet.Data = new byte[PingData];
            // Initialize the Data buffer.    
            for (int i = 0; i < PingData; ++i)
                packet.Data[i] = (byte)'#';
            // Cal the packet size.    
            int PacketSize = 8 + PingData;
            // will be 32.    
            byte[] icmp_pkt_buffer = new byte[PacketSize];


            // Serialize the struct.    
            int Index = Serialize(packet, icmp_pkt_buffer, PacketSize, PingData);
            // Get the error.    
            if (Index == -1)
                return null;


            // Convert to 16 bit.    
            // This is equal to (32 / 2) = 16.    
            // packet len: 32 bit -> 16 bit.    
            // array size: 16 bit.    
            int ArraySize = Index / 2;
            // Index is 32 here, giving 16 words; the checksum field is still 0 in this buffer,
            // which is the state the checksum must be computed over.
            ushort[] UShortArray = new ushort[ArraySize];
            // array index.    
            int i1 = 0;
            // 8 bit -> 16 bit: make 8 bit pair to 1 bit. 
            for (int i2 = 0; i2 < ArraySize; ++i2)
            {
                UShortArray[i2] = BitConverter.ToUInt16(icmp_pkt_buffer, i1);
                // 16 bit contains 2 byte.    
                i1 += 2;
            }

            // Cal the check sum.    
            ushort Checksum = checksum(UShortArray, ArraySize);
            // Packet check sum.    
            packet.CheckSum = Checksum;


            // Init the send buffer.    
            byte[] sendbuf = new byte[PacketSize];
            // This pass writes the same bytes as the first except CheckSum, which now holds the
            // computed value.
            Index = Serialize(packet, sendbuf, PacketSize, PingData);
            // Get the error.    
            if (Index == -1)
                return null;

            //Set the return size.    
            size = PacketSize;

            return sendbuf;
        }
    }
}
