/*
 * Holds the airport being edited as one static instance that is loaded from JSON and saved back
 * with numbered backups. After deserialising, Load rebuilds derived data: road ids and shared
 * positions, runway reciprocals and parallels, gates from roads whose names start with gate_, and
 * terminals from a terminals.csv in the same folder. PrepPreview reruns most of that rebuild.
 * Change tracking rests on a hash of the serialised JSON, and flagging a change adds an asterisk
 * to the window title. Save writes the JSON only when it differs or the path changes, then writes
 * the environment and terminals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace OSM2Airport
{
	public class Airport
	{
		public string version { get; set; } = "";

		[JsonPropertyName("icao")]
		public string ICAO { get; set; } = "";

		[JsonPropertyName("name")]
		public string Name { get; set; } = "";

		[JsonPropertyName("callsign_tower")]
		public string CallsignTower { get; set; } = "";

		[JsonPropertyName("callsign_ground")]
		public string CallsignGround { get; set; } = "";

		[JsonPropertyName("desctiption")]
		public string Description { get; set; } = "";

		[JsonPropertyName("_centerlat")]
		public double Latitude { get; set; }

		[JsonPropertyName("_centerlon")]
		public double Longitude { get; set; }

		public double _winddir { get; set; }

		public double _windforce { get; set; }

		[JsonPropertyName("_alt")]
		public double Altitude { get; set; }

		public double _sunrotate { get; set; }

		[JsonPropertyName("_gmtoffset")]
		public int GMTOffset { get; set; }

		public List<Road> roads { get; set; } = new List<Road>();

		[JsonIgnore]
		public List<Terminal> Terminals { get; set; } = new List<Terminal>();

		[JsonIgnore]
		public Dictionary<string, Gate> Gates { get; set; } = new Dictionary<string, Gate>();

		[JsonIgnore]
		public List<Runway> Runways { get; set; } = new List<Runway>();

		[JsonIgnore]
		public List<List<Pos>> Aprons { get; set; } = new List<List<Pos>>();

		[JsonIgnore]
		public List<List<Pos>> Buildings { get; set; } = new List<List<Pos>>();

		/// <summary>
		/// The current airport, which the static members work on; Load replaces it on success and
		/// MakeNew replaces it with an empty one.
		/// </summary>
		[JsonIgnore]
		private static Airport _airport = null;

		[JsonIgnore]
		private string _filepath = null;

		[JsonIgnore]
		internal string _folder = null;

		public static Airport GetAirport()
		{
			return _airport;
		}

		[JsonIgnore]
		public bool Changes { get; set; }

		public void CheckForChanges()
		{
			// The early return means the title is rewritten only on the first change after a load
			// or save.
			if (this.Changes) return;
			this.Changes = true;
			MainWindow.Main.Title = "OSM2Airport - " + _airport._filepath + "*";
		}

		public void PrepPreview()
		{
			GetRunways();
			CalculateRoads();
            GetGates();
			GetTerminals();
        }

		private void GetRunways()
		{
			Runways.Clear();
			foreach (Road rd in roads.Where(i => i.RoadType == Road.RoadTypes.Runway))
			{
				// The displaced threshold is scaled by 0.3048, the feet-to-metres factor, before
				// it is measured along the road.
				Runways.Add(new Runway { Name = rd.name, Threshold = rd.PointDownRoad(rd.displaced_treshold * 0.3048, 0d), Road = rd });
			}
			foreach (Runway rw in Runways)
			{
				// Accepts one or two digits followed by at most one side letter, such as 9, 09 or
				// 27L; other names get no reciprocal or parallel.
				Match m = new Regex("^(\\d{1,2})([LCR]{0,1})$").Match(rw.Name);
				if (m.Success)
				{
					int number = int.Parse(m.Groups[1].Value);
					// Adding 100 keeps two digits after the leading 1 is cut off. For 9 this gives
					// 127 and "27"; 27 gives 109, then "09" with the short form "9"; 18 gives 100,
					// which maps to "36".
					int reciprocal = 100 + (number + 18) % 36;
					string reciprocalName = reciprocal == 100 ? "36" : reciprocal.ToString().Substring(1);
					string reciprocalShortName = reciprocalName.StartsWith("0") ? reciprocalName.Substring(1) : reciprocalName;
					switch (m.Groups[2].Value)
					{
						case "L":
							reciprocalName = reciprocalName + "R";
							reciprocalShortName = reciprocalShortName + "R";
							// The parallel is the runway with the same number and the opposite
							// side letter; a C runway gets no parallel.
							rw.Parallel = Runways.Where(o => o.Name == m.Groups[1].Value + "R").FirstOrDefault();
							break;
						case "R":
							reciprocalName = reciprocalName + "L";
							reciprocalShortName = reciprocalShortName + "L";
							rw.Parallel = Runways.Where(o => o.Name == m.Groups[1].Value + "L").FirstOrDefault();
							break;
						case "C":
							reciprocalName = reciprocalName + "C";
							reciprocalShortName = reciprocalShortName + "C";
							break;
					}
					// Matches either the zero-padded or the short form of the reciprocal name.
					rw.Reciprocal = Runways.Where(o => o.Name == reciprocalName || o.Name == reciprocalShortName).FirstOrDefault();
				}
			}
		}

		private void GetGates()
		{
			// Gates are keyed by the road name without its gate_ prefix. An existing gate keeps
			// its object and only gets a new size limit, so links that terminals hold to it
			// survive a rerun.
			foreach (Road rd in roads.Where(o => o.name != null && o.name.StartsWith("gate_")))
			{
				if (!Gates.ContainsKey(rd.name.Substring(5)))
				{
					Gates.Add(rd.name.Substring(5), new Gate(rd.name.Substring(5)) { SizeLimit = rd.terminal_sizelimit });
				} else
				{
					Gates[rd.name.Substring(5)].SizeLimit = rd.terminal_sizelimit;
				}
			}
		}

		private void CalculateRoads()
		{
			foreach (Road rd in roads)
				rd.Calculate();
		}

		private void GetTerminals()
		{
			Terminals.Clear();
			// Without the file, Terminals is left empty.
			if (!File.Exists(_folder + "\\terminals.csv")) return;
			using (TextReader tr = new StreamReader(_folder + "\\terminals.csv"))
			{
				// Skips the header row.
				tr.ReadLine();
				string s = null;
				while ((s = tr.ReadLine()) != null)
				{
					// Splits a CSV line into fields, each of which may be quoted, and a quoted
					// field can hold commas; group 2 is the field text. Lines that do not give
					// exactly three fields are skipped.
					MatchCollection parts = new Regex("(?:^|,)(?=[^\"]|(\")?)\"?((?(1)[^\"]*|[^,\"]*))\"?(?=,|$)").Matches(s);
					if (parts.Count != 3) continue;
					string name = parts[0].Groups[2].Value;
					string gates = parts[2].Groups[2].Value;
					Terminal t = new Terminal() { Name = name, Airlines = parts[1].Groups[2].Value.Split(",").ToList() };
					Terminals.Add(t);
					string[] outs = gates.Split(',');
					for (int i = 0; i < outs.Length; i++)
					{
						string g = outs[i];
						// Gate names in the list that match no known gate are ignored.
						if (Gates.ContainsKey(g))
						{
							t.Gates.Add(Gates[g]);
							Gates[g].Terminal = t;
							Road r = roads.Where(o => o.name == "gate_" + g).FirstOrDefault();
							if (r != null)
							{
								r.Terminal = t;
							}
						}
					}
				}
			}
		}

		private void SaveTerminals()
		{
			using TextWriter tr = new StreamWriter(_folder + "\\terminals.csv");
			tr.WriteLine("Terminal name,allowed,terminal Gate road names (you dont need gate_ prefix for this list)");
			foreach (Terminal t in Terminals)
			{
				// Only names that contain a space are quoted; the airline and gate columns are
				// quoted in every case because they hold commas.
				if (t.Name.IndexOf(" ") > -1)
				{
					tr.Write("\"" + t.Name + "\"");
				} else
				{
					tr.Write(t.Name);
				}
				tr.WriteLine(",\"" + string.Join(',',t.Airlines) + "\",\"" + string.Join(',',roads.Where(o => o.RoadType == Road.RoadTypes.Gate && o.Terminal == t).OrderBy(o => o.name).Select(o => o.name.Replace("gate_","")).ToList()) + "\"");
			}
		}

		private void GetApEnv()
		{
			AirportEnvironment.Load(_airport._filepath.Replace(".airport", ".airenv"));
		}

		internal void FixUniqueRoadNames()
		{
			// Roads with a generic name, other than gates, get a name from Road.NextGeneric using
			// a prefix chosen by their road type.
			foreach (Road r in roads.Where(o => (o.name == "Unnamed" || o.name == "carroad") && o.RoadType != Road.RoadTypes.Gate))
			{
				string prefix = r.RoadType == Road.RoadTypes.Taxiway ? "taxiway" : r.RoadType == Road.RoadTypes.TaxiCar ? "taxicar" : "carroad";
				r.name = Road.NextGeneric(roads, prefix);
			}

		}

		public static bool Load(string filepath)
		{
			// The previous airport is kept so that a failed load can put it back.
			Airport apt = null, previous = _airport;
			if (File.Exists(filepath))
			{
				try
				{
					Road.Roads.Clear(); Pos.Nodes.Clear();

					using (TextReader tr = new StreamReader(filepath))
					{
						string s = tr.ReadToEnd();
						// Parses first so malformed JSON throws before deserialisation; any
						// exception makes Load return false and keeps the open airport.
						JsonDocument.Parse(s).Dispose();
						apt = JsonSerializer.Deserialize<Airport>(s);
						// The hash is taken from the state just read, so saving with no edits
						// finds the JSON unchanged.
						apt.SaveHash();

					}
					apt._filepath = filepath;
					// Assigned before SyncKnots, which reads the roads through the static
					// instance.
					_airport = apt;
					_airport.SyncKnots();
					// The folder must be set before GetTerminals, which reads terminals.csv from
					// it.
					_airport._folder = System.IO.Path.GetDirectoryName(filepath);
					_airport.GetRunways();
					_airport.GetGates();
					_airport.GetTerminals();
					MainWindow.Main.cmbTerminal.ItemsSource = _airport.Terminals;
					_airport.FixUniqueRoadNames();
					_airport.GetApEnv();
					// Reset after the rebuild steps, so setup work is not counted as a user
					// change.
					_airport.Changes = false;
					MainWindow.Main.Title = "OSM2Airport - " + filepath;
					return true;

				}
				catch
				{
					_airport = previous;
					return false ;
				}
			}
			return false;
		}

		public void SyncKnots()
		{
			
			string name_store = "";
			int name_index = 1;
			foreach (Road rd in _airport.roads.Where(o => o.id == 0UL))
			{
				// A road with id 0 gets the larger of the highest id and 400000, plus one. With
				// ids 5 and 0, the zero road gets 400001, and a second zero road then gets 400002.
				rd.id = _airport.roads.Count > 0 ? Math.Max(_airport.roads.Select(o => o.id).Max(), 400000UL) + 1 : 400000UL;
				if (!Road.Roads.ContainsKey(rd.id))
				{
					Road.Roads.Add(rd.id, rd);
				}
			}
			// Sorting by name puts roads with the same name next to each other, so Instance counts
			// within each name. The names A, A, B give 1, 2, 1.
			foreach (Road rd in roads.OrderBy(o => o.name))
			{
				foreach (Knot k in rd.knots)
				{
					// Each knot's position is replaced by the entry that Pos.Nodes holds under the
					// id Pos.Add returns.
					ulong uid = Pos.Add(k.pos.x, k.pos.z, rd.id);
					k.pos = Pos.Nodes[uid];
				}
				if (rd.name == name_store)
				{
					rd.Instance = name_index++;
				}
				else
				{
					name_store = rd.name;
					rd.Instance = 1;
					name_index = 2;
				}
			}
		}

		internal void SaveHash()
		{
			string s = JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions() { WriteIndented = true });
			// In .NET Core, string hash codes vary between processes, so this value is only
			// compared within one run.
			if (s != null) _hash = s.GetHashCode();
		}
		public static void FlagChange()
		{
			if (_airport != null) _airport.CheckForChanges();
		}

	
		[JsonIgnore]
		private int _hash = 0;

		public static Airport MakeNew()
		{
			_airport = new Airport();
			Road.Roads.Clear();
			return _airport;
		}

		internal void Save(string filepath = "")
		{
			string s = JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions() { WriteIndented = true });
            if (s == null) return;
			// File is only rewritten when the serialised JSON differs from the last saved or
			// loaded state, or when it goes to another path.
            string fp = (filepath == "" ? _filepath : filepath);
			if (s.GetHashCode() != _hash || fp != _filepath)
			{
                _filepath = fp;
				// Rotates backups: if fp.1 and fp.2 exist, then i becomes 3, .2 is copied to .3
				// and .1 to .2, and the current file then becomes .1.
				int i = 1;
				while (File.Exists(fp + "." + i)) i++;
				for (; i > 1; i--) File.Copy(fp + "." + (i - 1), fp + "." + i, true);
				if (File.Exists(fp)) File.Copy(fp , fp + ".1", true);
				File.WriteAllText(fp, s);
                this.Changes = false;
				// Rehashing makes this saved state the new baseline.
				SaveHash();
			}
			// Environment and terminals are saved even when the airport JSON is unchanged; the
			// environment goes beside the airport's file.
			AirportEnvironment.GetEnv().Save(_filepath.Replace(".airport", ".airenv"));
			Changes = false;
            _airport._folder = System.IO.Path.GetDirectoryName(_filepath);
			// Terminals are written only when the airport's path has a directory part.
			if (!string.IsNullOrEmpty(_folder)) SaveTerminals();
			MainWindow.Main.Title = "OSM2Airport - " + _filepath;
		}
	}
}
