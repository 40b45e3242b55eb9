/*
 * Sets up Evaluate's shared static state (a Jet connection to NebulaScheduler.mdb beside the
 * executable, the root region, a field count and a console logger for its event), publishes it
 * over a TCP remoting channel, then blocks forever so the channel keeps serving.
 */
using System;
using System.Configuration;
using System.IO;
using System.Data.OleDb;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace NebulaInitialize
{
	public class Program
	{
		public static void Main(string[] args)
		{
			string Port = ConfigurationManager.AppSettings["Port"];

			Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"NebulaScheduler.mdb"),ConfigurationManager.AppSettings["RootRegion"],int.Parse(Port));

			Console.WriteLine("tcp://localhost:"+Port+"/Evaluate");
			Thread.Sleep(Timeout.Infinite);
		}

		public static void Start(string DBPath,string RootRegion,int Port)
		{
			Evaluate.connUser = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source="+DBPath);
			Evaluate.BackDBType = "Microsoft Jet";
			Evaluate.RootRegion = RootRegion;
			Evaluate.UserBodyCounter = 13;
			Evaluate.NewRegisterGetUp += new EventHandler(WriteUser);

			ChannelServices.RegisterChannel(new TcpChannel(Port),false);
			// SingleCall makes a fresh Evaluate for each remote call, so only the statics set
			// above persist between calls.
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(Evaluate),"Evaluate",WellKnownObjectMode.SingleCall);
		}

		private static void WriteUser(object UserStruct,EventArgs e)
		{
			Console.WriteLine(string.Join("|",(string[])UserStruct));
		}
	}
}
