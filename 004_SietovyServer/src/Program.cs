/*
 * Runs the program from the command line, with three cases chosen by the first argument. `-s` or
 * `--spustit-volby`, given exactly one more argument, passes that argument as the key password to
 * `Server`. `-z` or `--zmenit-certifikat` reads the highest saved vote id from
 * `Data/maxSavedVotes.toss` and the lowest from `Data/minSavedVotes.toss`. It then moves one
 * randomly chosen `.xml` file from `votes` into `votesForTransfer` for each id in that range, and
 * stores max+1 as the new minimum. Anything else prints the usage text.
 */
using System;
using System.IO;
using System.Linq;

using Org.BouncyCastle.Security;

namespace SietovyServer
{
	class Program
	{
		/// <summary>
		/// Returns the full path of one `.xml` file chosen with `SecureRandom`, or null for an
		/// empty path or any failure; a missing directory or no matching files ends in a caught
		/// exception.
		/// </summary>
		static string getRandomFile(string path)
		{
		string the_file = null;
			if (string.IsNullOrEmpty(path))
				return the_file;
			try
			{
				var extensions = new string[] { ".xml" };
				var dir = new DirectoryInfo(path);
				// Lowercasing the extension lets ".XML" match too.
				var files = dir.GetFiles("*.*").Where(f => extensions.Contains(f.Extension.ToLower()));
				var rnd = new SecureRandom();
				// Next(0, n) excludes n, so with 3 files the index is 0, 1 or 2.
				the_file = files.ElementAt(rnd.Next(0, files.Count())).FullName;
			}
			catch { }
			return the_file;
		}
		
		public static void Main(string[] args)
		{
			if(args.Length == 0)
			{
				Console.WriteLine("Neznamy parameter\n\nDostupne parametre:\n" +
					"--spustit-volby (-s) <heslo pre elektronicky podpis NIH>\n" +
					"--zmenit-certifikat (-z)");
					return;
			}
			
			if(args[0] == "--spustit-volby" || args[0] == "-s")
			{
				if(args.Length == 2)
				{
					new Server(args[1]);
				}
				else
				{
					Console.WriteLine("Neznamy parameter\n\nDostupne parametre:\n" +
					"--spustit-volby (-s) <heslo pre elektronicky podpis NIH>\n" +
					"--zmenit-certifikat (-z)");
					return;
				}
			}
			else if(args[0] == "--zmenit-certifikat" || args[0] == "-z")
			{
				bool fileInUse = false;
				StreamReader reader = null;
				FileStream highest_vote_id_file = null;
				if(!File.Exists("Data/maxSavedVotes.toss"))
				{
					Console.WriteLine("Chyba: subor maxSavedVotes.toss neexistuje");
					return;
				}
				// With `FileShare.None`, `Open` throws while anyone else holds the file, such as a
				// server handler updating the counter, so this retries at once until it gets
				// exclusive access.
				do
				{
					fileInUse = false;
					try
					{
						highest_vote_id_file = File.Open("Data/maxSavedVotes.toss", FileMode.Open, FileAccess.Read, FileShare.None);
						reader = new StreamReader(highest_vote_id_file);
					}
					catch
					{
						fileInUse = true;
					}
				}while(fileInUse);
				
				int request_vote_id_max;
				try
				{
					// The +1 makes an exclusive upper bound: with max 57 and min 40, ids 40 to 57
					// are moved and 58 becomes the new minimum.
					request_vote_id_max = int.Parse(reader.ReadLine())+1;
				}
				catch
				{
					Console.WriteLine("Chyba: neplatny obsah suboru maxSavedVotes.toss");
					reader.Close();
					return;
				}
				reader.Close();
				FileStream lowest_vote_id_file;
				StreamReader lowest_vote_id_reader;
				int request_vote_id_min;
				try
				{
					lowest_vote_id_file = File.Open("Data/minSavedVotes.toss", FileMode.Open, FileAccess.ReadWrite, FileShare.None);
					lowest_vote_id_reader = new StreamReader(lowest_vote_id_file);
					request_vote_id_min = int.Parse(lowest_vote_id_reader.ReadLine());
				}
				catch
				{
					Console.WriteLine("Chyba: neplatny obsah suboru minSavedVotes.toss");
					reader.Close();
					return;
				}
				var lowest_vote_id_writer = new StreamWriter(lowest_vote_id_file);
				try
				{
					// Truncating first keeps old digits from trailing a shorter number.
					lowest_vote_id_file.SetLength(0);
					lowest_vote_id_writer.Write(request_vote_id_max);
				}
				catch
				{
					Console.WriteLine("Chyba: subor minSavedVotes.toss je chraneny proti zapisu");
					lowest_vote_id_writer.Close();
					return;
				}
				lowest_vote_id_writer.Close();
				string new_name;
				var date = DateTime.UtcNow;
				for(int i=request_vote_id_min;i<request_vote_id_max;i++)
				{
					new_name = "votesForTransfer/" + i.ToString() + ".xml";
					try
					{
						// The source is a random remaining vote, not the file numbered i, so the
						// new name says nothing of arrival order. A null path makes `Move` throw,
						// which prints a warning and goes on to the next id.
						File.Move(getRandomFile("votes"), new_name);
						File.SetCreationTimeUtc(new_name, date);
						File.SetLastAccessTimeUtc(new_name, date);
						File.SetLastWriteTimeUtc(new_name, date);
					}
					catch
					{
						Console.WriteLine("Upozornenie: subor " + new_name + " neexistuje");
					}
					
				}
			}
			else
			{
				Console.WriteLine("Neznamy parameter\n\nDostupne parametre:\n" +
					"--spustit-volby (-s) <heslo pre elektronicky podpis NIH>\n" +
					"--zmenit-certifikat (-z)");
					return;
			}
		}
	}
}
