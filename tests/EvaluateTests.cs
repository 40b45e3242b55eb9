/*
 * Drives Evaluate end to end through its TCP remoting proxy against a fresh database in a random
 * temp folder, checking return codes, stored rows and console output. One Service fixture starts
 * the server for the whole collection, so all tests share the channel and the database; each test
 * uses its own UMIDs and regions.
 */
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
		/// <summary>
		/// A new random folder on each run, so the first open finds no file and creates the
		/// database from NebulaScheduler.sql in the program folder.
		/// </summary>
		public string DBPath = Path.Combine(Path.GetTempPath(),Path.GetRandomFileName(),"NebulaScheduler.mdb");

		public Service()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(DBPath));
			// Runs the program's own set-up against the temp database, with region Nebula on port
			// 18085, the port in Address.
			Program.Start(DBPath,"Nebula",18085);
		}

		public void Dispose()
		{
			Directory.Delete(Path.GetDirectoryName(DBPath),true);
		}
	}

	/// <summary>
	/// The name ties this to the Collection attribute below; xUnit builds Service once for that
	/// collection and runs its tests one at a time.
	/// </summary>
	[CollectionDefinition("Service")]
	public class ServiceCollection : ICollectionFixture<Service>
	{
	}

	[Collection("Service")]
	public class EvaluateTests
	{
		Service Started;
		/// <summary>
		/// Only a proxy: nothing crosses the channel until a method is called, and each call is
		/// served by a new server-side Evaluate.
		/// </summary>
		Evaluate Client = (Evaluate)Activator.GetObject(typeof(Evaluate),Service.Address);

		public EvaluateTests(Service Started)
		{
			this.Started = Started;
		}

		private static string Body(string UMID,string Name,string Password,string Neighbors)
		{
			return "Nebula|"+UMID+"|pc|127.0.0.1|"+Name+"|user"+UMID+"|"+Password+"|sig|info|remark|friends|"+Neighbors+"|3";
		}

		private DataTable Query(string SQLString)
		{
			DataTable Table = null;
			Client.ExecuteCommon(SQLString,ref Table);
			return Table;
		}

		// Writes rows that a job only reads; the query first lets the service lay the schema.
		private void Write(string SQLString)
		{
			Query("SELECT REGION FROM GlobalRegions");
			// Opens the SQLite file directly, beside the service, to set rows or triggers that the
			// remote interface does not write.
			using(SqliteConnection Connection = new SqliteConnection("Data Source="+Started.DBPath))
			{
				Connection.Open();
				new SqliteCommand(SQLString,Connection).ExecuteNonQuery();
			}
		}

		[Fact]
		public void StartPublishesEvaluateThatGreetsAndWritesEachRegistrationAndSignIn()
		{
			TextWriter Standard = Console.Out;
			StringWriter Output = new StringWriter();
			// The server runs in this process, so its WriteUser lines land on the redirected
			// console.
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
			// Sign-in swaps in the call's PC and address and blanks the password.
			Assert.Equal("Nebula|ST1|pc2|127.0.0.2|Ann|userST1||sig|info|remark|friends||3",UserStruct);
			Assert.Equal("Nebula|ST1|pc|Ann|userST1|friends|"+Environment.NewLine+"Nebula|ST1|pc2|Ann|userST1|friends|"+Environment.NewLine,Output.ToString());
		}

		[Fact]
		public void RegisterStoresTheUserWithNeighboursSortedAndRepeatsAndBlanksDropped()
		{
			// " c;a; ;c;b" is stored as "a;b;c": blanks dropped, the repeated c kept once, the
			// rest sorted.
			Assert.Equal(0,Client.RegisterNew(Body("RG1","Ann","pw"," c;a; ;c;b")));

			DataTable Table = Query("SELECT REGISTER_REGION,REGISTER_NAME,REGISTER_PASSWORD,REGISTER_NEIGHBORS,REGISTER_ICON FROM GlobalUsers WHERE REGISTER_UMID='RG1'");
			Assert.Equal(new object[]{"Nebula","Ann","pw","a;b;c","3"},Table.Rows[0].ItemArray);
		}

		[Fact]
		public void RegisterRefusesAnotherCountOfFieldsAndReplacesTheSameUserOnlyWhenTheNewRecordIsStored()
		{
			// Fourteen fields instead of thirteen gives 4 and stores nothing.
			Assert.Equal(4,Client.RegisterNew(Body("RG2","Ann","pw","")+"|extra"));
			Assert.Empty(Query("SELECT REGISTER_NAME FROM GlobalUsers WHERE REGISTER_UMID='RG2'").Rows);

			Assert.Equal(0,Client.RegisterNew(Body("RG2","Ann","pw","")));
			Assert.Equal(0,Client.RegisterNew(Body("RG2","Bob","pw","")));
			// Bob, with Ann's password, takes her row; Cid, with another password, gets a row of
			// his own.
			Assert.Equal(0,Client.RegisterNew(Body("RG2","Cid","other","")));

			// As Jet refuses a text longer than its field.
			Write("CREATE TRIGGER FieldSize BEFORE INSERT ON GlobalUsers WHEN length(NEW.REGISTER_NAME)>255 BEGIN SELECT RAISE(ABORT,'field too small'); END");
			// A 256-character name trips the trigger, so the insert fails with 2 and Bob's row
			// stays; later tests use shorter names.
			Assert.Equal(2,Client.RegisterNew(Body("RG2",new string('x',256),"pw","")));

			DataTable Table = Query("SELECT REGISTER_NAME FROM GlobalUsers WHERE REGISTER_UMID='RG2' ORDER BY REGISTER_NAME");
			Assert.Equal(2,Table.Rows.Count);
			Assert.Equal("Bob",Table.Rows[0][0]);
			Assert.Equal("Cid",Table.Rows[1][0]);
		}

		[Fact]
		public void SignInByUmidGivesTheFieldsInOrderWithThePasswordLeftEmpty()
		{
			Client.RegisterNew(Body("SG1","Sam","pw","b;a"));

			string UserStruct = "";
			Assert.Equal(0,Client.GetUserStruct("SG1","userSG1","pw","pc2","127.0.0.2",ref UserStruct));
			// The neighbours "b;a" come back sorted as "a;b".
			Assert.Equal("Nebula|SG1|pc2|127.0.0.2|Sam|userSG1||sig|info|remark|friends|a;b|3",UserStruct);
		}

		[Fact]
		public void SignInGives5ForAWrongPasswordAndForADisabledUser()
		{
			Client.RegisterNew(Body("SG2","Sam","pw",""));
			string UserStruct = "";
			Assert.Equal(5,Client.GetUserStruct("SG2","userSG2","wrong","pc","127.0.0.1",ref UserStruct));
			// With an empty UMID the user is looked up by sign-in name instead.
			Assert.Equal(5,Client.GetUserStruct("","userSG2","wrong","pc","127.0.0.1",ref UserStruct));

			Assert.Equal(0,Client.GetUserStruct("SG2","userSG2","pw","pc","127.0.0.1",ref UserStruct));
			Write("UPDATE GlobalUsers SET DISABLED='1' WHERE REGISTER_UMID='SG2'");
			Assert.Equal(5,Client.GetUserStruct("SG2","userSG2","pw","pc","127.0.0.1",ref UserStruct));
		}

		[Fact]
		public void OwnRegionIsTheRootRegionSetting()
		{
			string RootRegion = "";
			Assert.Equal(0,Client.GetRootRegion(ref RootRegion));
			Assert.Equal("Nebula",RootRegion);
		}

		[Fact]
		public void RootRegionsGiveTheOwnRegionWithItsAddress()
		{
			DataTable RootRegions = null;
			Assert.Equal(0,Client.GetRootRegions(ref RootRegions));
			// The address comes from the database row of the root region, not from this fixture's
			// port 18085.
			Assert.Equal(new object[]{"Nebula","tcp://localhost:8085/Evaluate"},RootRegions.Rows[0].ItemArray);
		}

		[Fact]
		public void RootRegionsLeaveOutOtherAddressesAndGive5WhenNone()
		{
			Write("INSERT INTO GlobalRegions (REGION,ADDRESS) VALUES ('Web','http://localhost/Evaluate')");
			DataTable RootRegions = null;
			Assert.Equal(0,Client.GetRootRegions(ref RootRegions));
			Assert.Empty(RootRegions.Select("REGION='Web'"));

			// Prefixing x makes every tcp address miss, so no root region is left and the call
			// gives 5.
			Write("UPDATE GlobalRegions SET ADDRESS='x'||ADDRESS WHERE ADDRESS LIKE 'tcp://%'");
			try
			{
				Assert.Equal(5,Client.GetRootRegions(ref RootRegions));
			}
			finally
			{
				// Undone in finally, as the database is shared with the other tests.
				Write("UPDATE GlobalRegions SET ADDRESS=substr(ADDRESS,2) WHERE ADDRESS LIKE 'xtcp://%'");
			}
		}

		[Fact]
		public void SubRegionsReadTheLeavesOfARegionAndGive5ForAnUnknownOne()
		{
			Write("INSERT INTO GlobalRegions (REGION,LEAVES) VALUES ('East','e1;e2')");
			string SubRegions = "";
			Assert.Equal(0,Client.GetSubRegions("East",ref SubRegions));
			Assert.Equal("e1;e2",SubRegions);
			Assert.Equal(5,Client.GetSubRegions("Nowhere",ref SubRegions));
		}

		[Fact]
		public void SetSubRegionsOfTheOwnRegionAreReadBack()
		{
			string SubRegions = "";
			// An empty region name means the own region, Nebula, both for setting and for reading.
			Assert.Equal(0,Client.SetSubRegions("","n1;n2"));
			Assert.Equal(0,Client.GetSubRegions("Nebula",ref SubRegions));
			Assert.Equal("n1;n2",SubRegions);

			Assert.Equal(0,Client.SetSubRegions("Nebula","n3"));
			Assert.Equal(0,Client.GetSubRegions("",ref SubRegions));
			Assert.Equal("n3",SubRegions);
		}

		[Fact]
		public void QueryGivesTheRows()
		{
			DataTable Table = null;
			Assert.Equal(0,Client.ExecuteCommon("SELECT REGION FROM GlobalRegions WHERE REGION='Nebula'",ref Table));
			Assert.Equal("Nebula",Table.Rows[0][0]);
		}

		[Fact]
		public void QueryGives5ForNoRowAnd2ForFailingSQL()
		{
			DataTable Table = null;
			Assert.Equal(5,Client.ExecuteCommon("SELECT REGION FROM GlobalRegions WHERE REGION='Nowhere'",ref Table));
			Assert.Equal(2,Client.ExecuteCommon("SELECT NOTHING FROM Nowhere",ref Table));
		}

		[Fact]
		public void UploadStoresTheBytesAsTheUsersFile()
		{
			byte[] UserBinary = new byte[]{0,1,2,255};
			Assert.Equal(0,Client.ExecuteUpload("Nebula","UP1","up.bin",ref UserBinary));
			Assert.Equal(UserBinary,File.ReadAllBytes(AppDomain.CurrentDomain.BaseDirectory+"\\UserFiles\\UP1\\up.bin"));
		}

		[Fact]
		public void DownloadGivesTheBytesOnceAndRemovesTheFile()
		{
			byte[] UserBinary = new byte[]{7,8,9};
			Client.ExecuteUpload("Nebula","DN1","down.bin",ref UserBinary);

			byte[] Downloaded = null;
			Assert.Equal(0,Client.ExecuteDownload("Nebula","DN1","down.bin",ref Downloaded));
			Assert.Equal(UserBinary,Downloaded);
			// The first download removed the file, so a second one fails with 2.
			Assert.Equal(2,Client.ExecuteDownload("Nebula","DN1","down.bin",ref Downloaded));
		}

		[Fact]
		public void FilesOutsideTheUsersFolderGive2AndAreLeftAlone()
		{
			// From the user's folder up to the root, then down to the database's folder.
			string Outside = "/../../../../../../../../../../../../../.."+Path.GetDirectoryName(Started.DBPath)+"/";
			byte[] UserBinary = new byte[]{1};
			// Refused whether the climb is in the file name or in the UMID, and nothing is written
			// outside.
			Assert.Equal(2,Client.ExecuteUpload("Nebula","FO1",Outside+"outside.bin",ref UserBinary));
			Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Started.DBPath),"outside.bin")));
			Assert.Equal(2,Client.ExecuteUpload("Nebula",Outside+"FO1","outside.bin",ref UserBinary));

			// A download would remove the file, so the database still existing shows that the
			// request was refused.
			Assert.Equal(2,Client.ExecuteDownload("Nebula","FO1",Outside+"NebulaScheduler.mdb",ref UserBinary));
			Assert.True(File.Exists(Started.DBPath));
		}
	}
}
