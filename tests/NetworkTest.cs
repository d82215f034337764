using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CaoProv.EchonetLite.Protocol;
using EchonetDevice;

namespace CaoProv.EchonetLite.Tests
{
    /// <summary>
    /// Starts device stand-ins and controllers for one test, on loopback addresses, and ends them
    /// after it. ECHONET Lite's port is fixed, so xunit.runner.json runs the tests one at a time.
    /// </summary>
    public abstract class NetworkTest : IDisposable
    {
        protected const string MY_IP = "127.0.0.1";
        protected const string ID_2 = "FEFFFFFF00000000000000000000000002";
        protected const string ID_3 = "FEFFFFFF00000000000000000000000003";
        protected const string AIR_CONDITIONER_2 = "ObjectCode=0x013001,Address=127.0.0.2";

        private readonly List<DeviceNode> _nodes = new List<DeviceNode>();
        private readonly List<CaoManagedProvController> _controllers = new List<CaoManagedProvController>();

        protected DeviceNode StartNode(string address)
        {
            var node = new DeviceNode(IPAddress.Parse(address));
            _nodes.Add(node);
            return node;
        }

        /// <summary>
        /// A new controller connected with MyIP and the given option, as the host connects it.
        /// </summary>
        protected CaoManagedProvController Connect(string option)
        {
            var controller = new CaoManagedProvController();
            _controllers.Add(controller);
            controller.Connect("ECHONETLite", "MyIP=" + MY_IP + (option.Length > 0 ? "," + option : ""));
            return controller;
        }

        /// <summary>
        /// The rows of an Execute result, each with its fields joined by "|".
        /// </summary>
        protected static string[] Rows(object result)
        {
            return ((object[])result).Select(x => string.Join("|", ((IEnumerable)x).Cast<object>())).ToArray();
        }

        protected static object Read(CaoManagedProvController controller, string name, string option = "")
        {
            return controller.AddVariable(name, option).Value;
        }

        protected static void Write(CaoManagedProvController controller, string name, object value, string option = "")
        {
            controller.AddVariable(name, option).Value = value;
        }

        /// <summary>
        /// True when the provider's node answers another node, so its socket is open.
        /// </summary>
        protected static bool NodeAnswers()
        {
            using (var peer = new Peer())
            {
                return peer.Ask(Peer.NODE_PROFILE, ServiceCode.Get, 0x80) != null;
            }
        }

        public virtual void Dispose()
        {
            foreach (var controller in _controllers)
            {
                controller.Disconnect();
            }
            foreach (var node in _nodes)
            {
                node.Dispose();
            }
        }
    }
}
