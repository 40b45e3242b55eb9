using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace NebulaInitialize.Tests
{
	// The start's own set-up, once: Evaluate's statics and the TcpChannel are shared by every test.
	public class Service : IDisposable
	{
		public const string Address = "tcp://localhost:18085/Evaluate";
		public string DBPath = Path.Combine(Path.GetTempPath(),Path.GetRandomFileName(),"NebulaScheduler.mdb");

		public Service()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(DBPath));
			Program.Start(DBPath,"Nebula",18085);
		}

		public void Dispose()
		{
			Directory.Delete(Path.GetDirectoryName(DBPath),true);
		}
	}

	[CollectionDefinition("Service")]
	public class ServiceCollection : ICollectionFixture<Service>
	{
	}

	[Collection("Service")]
	public class EvaluateTests
	{
		Service Started;
		Evaluate Client = (Evaluate)Activator.GetObject(typeof(Evaluate),Service.Address);

		public EvaluateTests(Service Started)
		{
			this.Started = Started;
		}

		private static string Body(string UMID,string Name,string Password,string Neighbors)
		{
			return "Nebula|"+UMID+"|pc|127.0.0.1|"+Name+"|user"+UMID+"|"+Password+"|sig|info|remark|friends|"+Neighbors+"|3";
		}

		[Fact]
		public void StartPublishesEvaluateThatGreetsAndWritesEachRegistrationAndSignIn()
		{
			TextWriter Standard = Console.Out;
			StringWriter Output = new StringWriter();
			Console.SetOut(Output);
			string UserStruct = "";
			try
			{
				Assert.EndsWith(" Scheduler Service On \"Orion\"!",Client.HelloWorld("Orion"));
				Assert.Equal(0,Client.RegisterNew(Body("ST1","Ann","pw","")));
				Assert.Equal(0,Client.GetUserStruct("","userST1","pw","pc2","127.0.0.2",ref UserStruct));
			}
			finally
			{
				Console.SetOut(Standard);
			}
			Assert.Equal("Nebula||pc2|127.0.0.2|Ann|userST1||sig|info|remark|friends||3",UserStruct);
			Assert.Equal("Nebula|ST1|pc|Ann|userST1|friends|"+Environment.NewLine+"Nebula||pc2|Ann|userST1|friends|"+Environment.NewLine,Output.ToString());
		}
	}
}
