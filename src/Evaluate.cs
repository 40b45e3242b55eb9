/*
 * Remotable data service for a scheduler that looks up, registers and updates users and regions in
 * a database over one shared static OleDb connection. It also moves per-user files in and out of a
 * UserFiles folder under the application base directory. The host needs to set the static
 * connection, BackDBType, RootRegion and UserBodyCounter, and attach a NewRegisterGetUp handler,
 * before clients call in. Every database method opens the connection if it is closed and leaves it
 * open. User records travel as '|'-separated strings: GetUserStruct produces one, and RegisterNew
 * consumes the same layout.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;

namespace NebulaInitialize
{
	/// <summary>
	/// Return codes shared by the database methods: 0 success, 1 the connection could not be
	/// opened, 2 the command or fill failed, 3 any other exception, 5 the query returned no rows.
	/// RegisterNew adds 4 for a wrong field count, and the file methods return only 0 and 2.
	/// </summary>
	public class Evaluate : MarshalByRefObject
	{
		private const string DBName = "NebulaScheduler.mdb";
		private const string GlobalUsers = "GlobalUsers";
		private const string GlobalRegions = "GlobalRegions";
		private const string SelectHeader = "SELECT REGISTER_REGION,REGISTER_UMID,REGISTER_NAME,REGISTER_SIGNATURE,REGISTER_INFO,REGISTER_REMARK,REGISTER_FRIENDS,REGISTER_NEIGHBORS,REGISTER_ICON FROM GlobalUsers WHERE ";
		private const string InsertHeader = "INSERT INTO GlobalUsers (REGISTER_REGION,REGISTER_UMID,REGISTER_NAME,REGISTER_USERNAME,REGISTER_PASSWORD,REGISTER_SIGNATURE,REGISTER_INFO,REGISTER_REMARK,REGISTER_FRIENDS,REGISTER_NEIGHBORS, REGISTER_ICON) VALUES ('";

		string SQLString;
		OleDbCommand commUser;
		DataTable tbUser;
		OleDbDataAdapter daUser;

		string SQLStringRootRegions;
		OleDbCommand commRootRegions;
		DataTable tbRootRegions;
		OleDbDataAdapter daRootRegions;

		string SQLStringRootRegionChildren;
		OleDbCommand commRootRegionChildren;
		DataTable tbRootRegionChildren;
		OleDbDataAdapter daRootRegionChildren;

		string SQLStringUserNew;
		OleDbCommand commUserNew;

		/// <summary>
		/// Shared by every instance and every call; opened on demand and never closed here, so the
		/// host owns its lifetime.
		/// </summary>
		public static OleDbConnection connUser;
		/// <summary>
		/// Compared against "Microsoft Jet" and "SQL Server" in GetUserStruct to choose the query
		/// path.
		/// </summary>
		public static string BackDBType;
		/// <summary>
		/// Region name used when GetSubRegions or SetSubRegions gets an empty name, and the value
		/// GetRootRegion hands back.
		/// </summary>
		public static string RootRegion;

		OleDbCommand commCommon;
		OleDbDataAdapter daCommon;

		/// <summary>
		/// Number of '|' fields RegisterNew requires. Event arrays are sized UserBodyCounter-6 and
		/// slots 0 to 6 are written, so it must be at least 13.
		/// </summary>
		public static int UserBodyCounter;

		/// <summary>
		/// Sender is a string array: region, UMID, computer name, name, username, friends,
		/// neighbors; the EventArgs argument is null. Invoked directly, so a handler has to be
		/// attached first.
		/// </summary>
		public static event EventHandler NewRegisterGetUp;


		public Evaluate()
		{
		}

		public string HelloWorld(string SchedulerName)
		{
			return  "Hello World! This Is JalviDex Nebula Scheduler Service On \""+SchedulerName+"\"!";
		}

		/// <summary>
		/// Placeholders are positional, so AddParameter calls must follow the order of '?' in the
		/// SQL; null is bound as an empty string, not DBNull.
		/// </summary>
		private static void AddParameter(OleDbCommand command,string value)
		{
			command.Parameters.AddWithValue("?", value == null ? "" : value);
		}

		/// <summary>
		/// Finds an enabled user (DISABLED IS NULL) by username and password, plus UMID when one is
		/// given, using only the first matching row. Writes a 13-field string:
		/// region|UMID|computer|IP|name|username||signature|info|remark|friends|neighbors|icon.
		/// </summary>
		public int GetUserStruct(string refUserID,string refUsername,string refPassword,string UserComputerName,string  UserComputerIP,ref string ReturnUserStruct)
		{
			ReturnUserStruct = "";
			try
			{
				try
				{
					if(connUser.State == ConnectionState.Closed)
						connUser.Open();
				}
				catch
				{
					return 1;
				}

				daUser = new OleDbDataAdapter();
				tbUser = new DataTable();

				if(BackDBType == "Microsoft Jet" || BackDBType == "SQL Server")
				{
					// An empty UMID drops the UMID condition, which also changes how many
					// parameters are bound below.
					if(refUserID == "")
						SQLString = "SELECT REGISTER_REGION,REGISTER_UMID,REGISTER_NAME,REGISTER_SIGNATURE,REGISTER_INFO,REGISTER_REMARK,REGISTER_FRIENDS,REGISTER_NEIGHBORS,REGISTER_ICON FROM GlobalUsers WHERE DISABLED IS NULL AND REGISTER_USERNAME=? AND REGISTER_PASSWORD=?";
					else
						SQLString = "SELECT REGISTER_REGION,REGISTER_UMID,REGISTER_NAME,REGISTER_SIGNATURE,REGISTER_INFO,REGISTER_REMARK,REGISTER_FRIENDS,REGISTER_NEIGHBORS,REGISTER_ICON FROM GlobalUsers WHERE DISABLED IS NULL AND REGISTER_UMID=? AND REGISTER_USERNAME=? AND REGISTER_PASSWORD=?";
				
					try
					{
						commUser = new OleDbCommand(SQLString,connUser);
						if(refUserID != "")
							AddParameter(commUser,refUserID);
						AddParameter(commUser,refUsername);
						AddParameter(commUser,refPassword);
						daUser.SelectCommand = commUser;
						daUser.Fill(tbUser);
					}
					catch
					{
						return 2;
					}
				
					if(tbUser.Rows.Count == 0)
						return 5;
				
					string[] UserStruct;
					// Only slots 0 to 6 are filled; this array goes to the event, not to the
					// caller.
					UserStruct = new string[UserBodyCounter-6];
				
					// NULL columns come back as DBNull.Value, whose ToString is empty, so a NULL
					// region still ends up as an empty string.
					if(tbUser.Rows[0]["REGISTER_REGION"] == null)
						UserStruct[0] = "";
					else
						UserStruct[0] = tbUser.Rows[0]["REGISTER_REGION"].ToString().Trim();
					UserStruct[1] = tbUser.Rows[0]["REGISTER_UMID"].ToString().Trim();
					UserStruct[2] = UserComputerName;
					if(tbUser.Rows[0]["REGISTER_NAME"] == null)
						UserStruct[3] = "";
					else
						UserStruct[3] = tbUser.Rows[0]["REGISTER_NAME"].ToString().Trim();
					UserStruct[4] = refUsername;
					if(tbUser.Rows[0]["REGISTER_FRIENDS"] == null)
						UserStruct[5] = "";
					else
						UserStruct[5] = tbUser.Rows[0]["REGISTER_FRIENDS"].ToString();
					if(tbUser.Rows[0]["REGISTER_NEIGHBORS"] == null)
						UserStruct[6] = "";
					else
						UserStruct[6] = tbUser.Rows[0]["REGISTER_NEIGHBORS"].ToString();

					// The doubled '|' after the username leaves field 6 empty, the slot where
					// RegisterNew expects the password. REGISTER_ICON falls back to "1" only when
					// the column is NULL.
					ReturnUserStruct = UserStruct[0]+"|"+UserStruct[1]+"|"+UserComputerName+"|"+UserComputerIP+"|"+UserStruct[3]+"|"+refUsername+
						"||"+(tbUser.Rows[0]["REGISTER_SIGNATURE"] ==null?"":tbUser.Rows[0]["REGISTER_SIGNATURE"].ToString().Trim())+
						"|"+(tbUser.Rows[0]["REGISTER_INFO"] ==null?"":tbUser.Rows[0]["REGISTER_INFO"].ToString().Trim())+
						"|"+(tbUser.Rows[0]["REGISTER_REMARK"] ==null?"":tbUser.Rows[0]["REGISTER_REMARK"].ToString())+
						"|"+UserStruct[5]+"|"+UserStruct[6]+
						"|"+(tbUser.Rows[0]["REGISTER_ICON"] ==DBNull.Value?"1":tbUser.Rows[0]["REGISTER_ICON"].ToString().Trim());


					// Inside the outer try, so an exception from raising the event or from a
					// handler becomes code 3, though ReturnUserStruct is already set.
					NewRegisterGetUp(UserStruct,null);

				}
				else if(BackDBType == "Oracle")
				{
				}
			}
			catch
			{
				return 3;
			}
			return 0;
		}

		/// <summary>
		/// Replaces a user's row with the fields of a string in GetUserStruct's layout, where field
		/// 6 carries the password, and fields 2 and 3 (computer, IP) are not stored. Delete and
		/// insert share one transaction, so a failed insert rolls back the delete.
		/// </summary>
		public int RegisterNew(string UserBody)
		{

				string[] UserBodys;
				string[] NewUserStruct;
				// Empty pieces are kept, so "a||b" gives three fields and every slot keeps its
				// position.
				UserBodys = UserBody.Split(new Char[]{'|','|'});
				
				NewUserStruct = new string[UserBodyCounter-6];

				// With UserBodyCounter 13, a body with twelve '|' passes; one missing separator
				// returns 4 before the database is touched.
				if(UserBodys.Length != UserBodyCounter)
					return 4;
			
				try
				{
					try
					{
						if(connUser.State == ConnectionState.Closed)
							connUser.Open();
					}
					catch
					{
						return 1;
					}

					// Matches UMID, username and password together, so a row with the same UMID
					// but another password is not deleted, and the insert adds a second one.
					SQLStringUserNew = "DELETE FROM GlobalUsers WHERE REGISTER_UMID=? AND REGISTER_USERNAME=? AND REGISTER_PASSWORD=?";
					commUserNew = new OleDbCommand();
					commUserNew.Connection = connUser;
					commUserNew.Transaction = connUser.BeginTransaction();
					commUserNew.CommandText = SQLStringUserNew;
					AddParameter(commUserNew,UserBodys[1]);
					AddParameter(commUserNew,UserBodys[5]);
					AddParameter(commUserNew,UserBodys[6]);
					commUserNew.ExecuteNonQuery();

					// Neighbors are stored sorted and without duplicates; an all-blank list is
					// stored as an empty string.
					UserBodys[11] = CheckNeighbors(UserBodys[11].Trim());

					SQLStringUserNew = "INSERT INTO GlobalUsers (REGISTER_REGION,REGISTER_UMID,REGISTER_NAME,REGISTER_USERNAME,REGISTER_PASSWORD,REGISTER_SIGNATURE,REGISTER_INFO,REGISTER_REMARK,REGISTER_FRIENDS,REGISTER_NEIGHBORS, REGISTER_ICON) VALUES (?,?,?,?,?,?,?,?,?,?,?)";
					try
					{
							commUserNew.CommandText =SQLStringUserNew;
							commUserNew.Parameters.Clear();
							// Indices 2 and 3 are skipped, so eleven values line up with the
							// eleven INSERT columns.
							AddParameter(commUserNew,UserBodys[0]);
							AddParameter(commUserNew,UserBodys[1]);
							AddParameter(commUserNew,UserBodys[4]);
							AddParameter(commUserNew,UserBodys[5]);
							AddParameter(commUserNew,UserBodys[6]);
							AddParameter(commUserNew,UserBodys[7]);
							AddParameter(commUserNew,UserBodys[8]);
							AddParameter(commUserNew,UserBodys[9]);
							AddParameter(commUserNew,UserBodys[10]);
							AddParameter(commUserNew,UserBodys[11]);
							AddParameter(commUserNew,UserBodys[12]);
							commUserNew.ExecuteNonQuery();
							commUserNew.Transaction.Commit();
					}
					catch
					{
						commUserNew.Transaction.Rollback();
						return 2;
					}
				}
				catch
				{
					// Reached when BeginTransaction or the delete fails; a failing rollback,
					// including one with no transaction, is ignored.
					try
					{
						commUserNew.Transaction.Rollback();
					}
					catch
					{
					}
					return 3;
				}

				// Same slot order as GetUserStruct's event array; slot 5 gets the friends field
				// and neighbors are sent empty.
				NewUserStruct[0] = UserBodys[0];
				NewUserStruct[1] = UserBodys[1];
				NewUserStruct[2] = UserBodys[2];

				NewUserStruct[3] = UserBodys[4];
				NewUserStruct[4] = UserBodys[5];

				NewUserStruct[5] = UserBodys[10];
				NewUserStruct[6] = "";

				// Outside the try blocks, so an exception here reaches the caller after the row is
				// committed.
				NewRegisterGetUp(NewUserStruct,null);

			return 0;
		}

		public int GetRootRegion(ref string ReturnRootRegion)
		{
			ReturnRootRegion = RootRegion;
			return 0;
		}

		/// <summary>
		/// RootRegions is assigned only on code 0; on any other code the caller's table is
		/// unchanged.
		/// </summary>
		public int GetRootRegions(ref DataTable RootRegions)
		{
			try
			{
				try
				{
					if(connUser.State == ConnectionState.Closed)
						connUser.Open();
				}
				catch
				{
					return 1;
				}

				tbRootRegions = new DataTable();
				daRootRegions = new OleDbDataAdapter();

				SQLStringRootRegions = "SELECT REGION,ADDRESS FROM GlobalRegions WHERE ADDRESS LIKE 'tcp://%'";

				try
				{
					commRootRegions = new OleDbCommand(SQLStringRootRegions,connUser);
					daRootRegions.SelectCommand = commRootRegions;
					daRootRegions.Fill(tbRootRegions);
				}
				catch
				{
					return 2;
				}
				
				if(tbRootRegions == null || tbRootRegions.Rows.Count == 0)
					return 5;

				RootRegions = tbRootRegions;

			}
			catch
			{
				return 3;
			}
			return 0;
		}

		/// <summary>
		/// Returns the raw LEAVES text of the first row for the region; NULL comes back empty and
		/// an unknown region gives 5.
		/// </summary>
		public int GetSubRegions(string RootRegionName,ref string SubRegions)
		{
			SubRegions = "";
			if(RootRegionName == "")
				RootRegionName = RootRegion;
			try
			{
				try
				{
					if(connUser.State == ConnectionState.Closed)
						connUser.Open();
				}
				catch
				{
					return 1;
				}

				tbRootRegionChildren = new DataTable();
				daRootRegionChildren = new OleDbDataAdapter();

				SQLStringRootRegionChildren = "SELECT LEAVES FROM GlobalRegions WHERE REGION=?";

				try
				{
					commRootRegionChildren = new OleDbCommand(SQLStringRootRegionChildren,connUser);
					AddParameter(commRootRegionChildren,RootRegionName);
					daRootRegionChildren.SelectCommand = commRootRegionChildren;
					daRootRegionChildren.Fill(tbRootRegionChildren);
				}
				catch
				{
					return 2;
				}
				
				if(tbRootRegionChildren == null || tbRootRegionChildren.Rows.Count == 0)
					return 5;

				SubRegions = tbRootRegionChildren.Rows[0][0].ToString();

			}
			catch
			{
				return 3;
			}
			return 0;
		}

		/// <summary>
		/// An UPDATE that matches no region still returns 0; no row is inserted.
		/// </summary>
		public int SetSubRegions(string RootRegionName,string SubRegions)
		{
			if(RootRegionName == "")
				RootRegionName = RootRegion;
			try
			{
				try
				{
					if(connUser.State == ConnectionState.Closed)
						connUser.Open();
				}
				catch
				{
					return 1;
				}


				try
				{
					// This local hides the commUser field that GetUserStruct uses.
					OleDbCommand commUser = new OleDbCommand();
					commUser.Connection = connUser;
					commUser.CommandText = "UPDATE GlobalRegions SET LEAVES=? WHERE REGION=?";
					AddParameter(commUser,SubRegions);
					AddParameter(commUser,RootRegionName);
					commUser.ExecuteNonQuery();
				}
				catch
				{
					return 2;
				}

			}
			catch
			{
				return 3;
			}
			return 0;
		}

		/// <summary>
		/// Runs the text as a query through a fill. tbReturnCommon is replaced before the query
		/// runs, so on codes 2 and 5 the caller gets an empty table.
		/// </summary>
		public int ExecuteCommon(string SQLStringCommon,ref DataTable tbReturnCommon)
		{
			try
			{
				try
				{
					if(connUser.State == ConnectionState.Closed)
						connUser.Open();
				}
				catch
				{
					return 1;
				}

				tbReturnCommon     = new DataTable();
				daCommon           = new OleDbDataAdapter();

				try
				{
					commCommon           = new OleDbCommand(SQLStringCommon,connUser);
					daCommon.SelectCommand = commCommon;
					daCommon.Fill(tbReturnCommon);
				}
				catch
				{
					return 2;
				}
				if(tbReturnCommon == null || tbReturnCommon.Rows.Count == 0)
					return 5;

			}
			catch
			{
				return 3;
			}
			return 0;
		}

		/// <summary>
		/// Returns the bytes of UserFiles\UMID\file and then deletes it, so each file can be
		/// fetched once; a failed delete still returns 0. Failures return 2 and leave UserBinary
		/// untouched.
		/// </summary>
		public int ExecuteDownload(string UserRegion,string UserUMID,string UserFileName,ref byte[] UserBinary)
		{
			string SourceFile = AppDomain.CurrentDomain.BaseDirectory+"\\UserFiles\\"+UserUMID+"\\"+UserFileName;

			// The first check keeps the UMID inside UserFiles, the second keeps the file name
			// inside the UMID folder; a name like ..\other\x fails the second.
			if(!IsInsideFolder(AppDomain.CurrentDomain.BaseDirectory+"\\UserFiles",AppDomain.CurrentDomain.BaseDirectory+"\\UserFiles\\"+UserUMID) ||
				!IsInsideFolder(AppDomain.CurrentDomain.BaseDirectory+"\\UserFiles\\"+UserUMID,SourceFile))
				return 2;

			if(!System.IO.File.Exists(SourceFile))
				return 2;
			
			System.IO.Stream istream = null;
			System.IO.MemoryStream ms =null;
			int btoRead =0;

			try
			{
				istream = System.IO.File.OpenRead(SourceFile);
				ms = new System.IO.MemoryStream();

				// ReadByte returns -1 at end of file.
				while((btoRead=istream.ReadByte())!=-1)
					ms.WriteByte((byte)btoRead);
			}
			catch
			{
				if(istream!=null)
					istream.Close();

				if(ms!=null)
					ms.Close();

				return 2;
			}

			if(istream!=null)
				istream.Close();

			try
			{
				System.IO.File.Delete(SourceFile);
			}
			catch
			{
			}

			UserBinary = ms.ToArray();

			if(ms!=null)
				ms.Close();
			
			return 0;
		}

		/// <summary>
		/// Writes UserBinary to UserFiles\UMID\file, overwriting through FileMode.Create. UserFiles
		/// is created before the path checks, the UMID folder only after they pass. A null
		/// UserBinary throws in the MemoryStream constructor inside the try and returns 2.
		/// </summary>
		public int ExecuteUpload(string UserRegion,string UserUMID,string UserFileName,ref byte[] UserBinary)
		{
			if(!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory+"\\UserFiles"))
				System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory+"\\UserFiles");

			string Directory = AppDomain.CurrentDomain.BaseDirectory+"\\UserFiles\\"+UserUMID;
			if(!IsInsideFolder(AppDomain.CurrentDomain.BaseDirectory+"\\UserFiles",Directory) ||
				!IsInsideFolder(Directory,Directory+"\\"+UserFileName))
				return 2;
			if(!System.IO.Directory.Exists(Directory))
				System.IO.Directory.CreateDirectory(Directory);


			System.IO.FileStream fs=null;
			try
			{
				System.IO.MemoryStream ms=new System.IO.MemoryStream(UserBinary);
				fs=new System.IO.FileStream(Directory+"\\"+UserFileName, System.IO.FileMode.Create);
				ms.WriteTo(fs);
				ms.Close();
				fs.Close();
			}
			catch
			{
				if(fs!=null)
					fs.Close();
				return 2;
			}


			return 0;
		}

		/// <summary>
		/// Resolves both paths to full form so '..' is applied before comparing, and appends one
		/// backslash to the folder so a sibling such as UserFiles2 is not inside UserFiles. Case is
		/// ignored; a path GetFullPath rejects gives false.
		/// </summary>
		private static bool IsInsideFolder(string folder,string path)
		{
			try
			{
				string root = System.IO.Path.GetFullPath(folder).TrimEnd('\\','/') + "\\";
				return System.IO.Path.GetFullPath(path).StartsWith(root,StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Trims entries, drops blanks, insertion-sorts with current-culture string.Compare,
		/// removes duplicates and rejoins with ';'. For " b; a;;b " the entries b, a, b sort to a,
		/// b, b and return "a;b".
		/// </summary>
		private string CheckNeighbors(string CheckNeighborString)
		{
			string TemporaryNeighbor	= "";
			string ReturnNeighbor		= "";

			ArrayList nArray			= new ArrayList();

			string[] CheckNeighborLists = CheckNeighborString.Split(new Char[]{';',';'});
			bool Inserted				= false;

			if(CheckNeighborLists.Length == 0 || ( CheckNeighborLists.Length == 1 && CheckNeighborLists[0].Trim() == ""))
				return "";

			for(int i=0; i<CheckNeighborLists.Length; i++)
			{
				CheckNeighborLists[i]	= CheckNeighborLists[i].Trim();

				if(CheckNeighborLists[i] == "")
					continue;

				if(nArray.Count == 0)
					nArray.Add(CheckNeighborLists[i]);
				else
				{
					Inserted			= false;
					for(int k=0; k < nArray.Count; k++)
						if(string.Compare(CheckNeighborLists[i],nArray[k].ToString()) < 0)
						{
							nArray.Insert(k,CheckNeighborLists[i]);
							Inserted = true;
							break;
						}
					if(! Inserted)
						nArray.Add(CheckNeighborLists[i]);
				}
			}
            
			
			// Each entry is compared with the last kept one; j-- re-checks the slot the removal
			// shifted down. TemporaryNeighbor starts empty, which no entry can equal since blanks
			// were skipped.
			for(int j=0; j< nArray.Count; j++)
				if(nArray[j].ToString() == TemporaryNeighbor)
				{
					nArray.RemoveAt(j);
					j-- ;
				}
				else
					TemporaryNeighbor = nArray[j].ToString();
			
			for(int j=0; j< nArray.Count; j++)
				ReturnNeighbor += (j==0?"":";")+nArray[j].ToString();


			return ReturnNeighbor;
		}


	}
}
