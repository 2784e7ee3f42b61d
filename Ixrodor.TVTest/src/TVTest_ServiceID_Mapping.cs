/*
 * Maps a transport stream id to the name of a discussion board and, for a few ids, to a text
 * filter, and resolves board keys to Board objects through a named provider. The static
 * constructor fills both dictionaries and then derives one board key per distinct name;
 * GetRelatedBoards returns that cached key array. SearchBoardUriFromServiceId answers for a single
 * id. GetBoardFromKey walks provider, snapshot and board collection, returning null at the first
 * step that yields nothing. The tables are fixed after static construction, and nothing here adds
 * or removes entries.
 */
using System.Collections.Generic;
using System.Linq;
using ThreadAbortException = System.Threading.ThreadAbortException;

namespace Ixrodor.TVTest
{
	public static class TVTest_ServiceID_Mapping
	{
		/// <summary>
		/// Key is the tsid and value is the board name. Many keys share one name, so the lookup
		/// only works one way.
		/// </summary>
		static readonly Dictionary<int, string> tsidtable = new Dictionary<int, string>();
		/// <summary>
		/// Every key here also appears in tsidtable with the name weekly, so the filter tells those
		/// ids apart when they share one board.
		/// </summary>
		static readonly Dictionary<int, string> filtertable = new Dictionary<int, string>();
		
		static TVTest_ServiceID_Mapping()
		{
			// Indexer assignment replaces an existing entry instead of throwing as Add would, so a
			// repeated key would silently keep its last value.
			tsidtable[30848] = "livenhk";//NHK総合
			tsidtable[30849] = "liveetv";//Eテレ
			tsidtable[31760] = "livenhk";//NHK総合(Sky)
			tsidtable[31761] = "liveetv";//Eテレ (Sky)
			tsidtable[31762] = "livetbs";
			tsidtable[31764] = "liveanb";
			tsidtable[31767] = "livecx";
			tsidtable[31776] = "livenhk";//C23 NHK総合(Sky)
			tsidtable[31777] = "liveetv";//C23 Eテレ (Sky)
			tsidtable[31778] = "livecx";
			tsidtable[31792] = "livenhk";
			tsidtable[31793] = "liveetv";
			tsidtable[31794] = "livetbs";
			tsidtable[31795] = "livecx";
			tsidtable[31796] = "liveanb";
			tsidtable[31808] = "livenhk";
			tsidtable[31809] = "liveetv";
			tsidtable[31810] = "livetbs";
			tsidtable[31811] = "livecx";
			tsidtable[31824] = "livenhk";
			tsidtable[31825] = "liveetv";
			tsidtable[31826] = "livetbs";
			tsidtable[31827] = "livecx";
			tsidtable[31828] = "liveanb";
			tsidtable[31829] = "liventv";
			tsidtable[31840] = "livenhk";
			tsidtable[31841] = "liveetv";
			tsidtable[31842] = "livetbs";
			tsidtable[31843] = "livecx";
			tsidtable[31844] = "liveanb";
			tsidtable[31845] = "liventv";
			tsidtable[31856] = "livenhk";
			tsidtable[31857] = "liveetv";
			tsidtable[31858] = "livetbs";
			tsidtable[31859] = "livecx";
			tsidtable[31860] = "liventv";
			tsidtable[31861] = "liveanb";
			tsidtable[31872] = "livenhk";
			tsidtable[31873] = "liveetv";
			tsidtable[31874] = "liveanb";
			tsidtable[31875] = "livetbs";
			tsidtable[31876] = "liventv";
			tsidtable[31877] = "livetx";
			tsidtable[31878] = "livecx";
			tsidtable[31888] = "livenhk";
			tsidtable[31889] = "liveetv";
			tsidtable[31890] = "liventv";
			tsidtable[31891] = "livetbs";
			tsidtable[31892] = "livecx";
			tsidtable[31904] = "livenhk";
			tsidtable[31905] = "liveetv";
			tsidtable[31906] = "liventv";
			tsidtable[31920] = "livenhk";
			tsidtable[31921] = "liveetv";
			tsidtable[31936] = "livenhk";
			tsidtable[31937] = "liveetv";
			tsidtable[31938] = "liventv";
			tsidtable[31939] = "liveanb";
			tsidtable[31940] = "livetbs";
			tsidtable[31941] = "livecx";
			tsidtable[31952] = "livenhk";
			tsidtable[31953] = "liveetv";
			tsidtable[31954] = "liventv";
			tsidtable[31955] = "livetbs";
			tsidtable[31956] = "liveanb";
			tsidtable[31968] = "livenhk";
			tsidtable[31969] = "liveetv";
			tsidtable[31984] = "livenhk";
			tsidtable[31985] = "liveetv";
			tsidtable[32000] = "livenhk";
			tsidtable[32001] = "liveetv";
			tsidtable[32016] = "livenhk";
			tsidtable[32017] = "liveetv";
			tsidtable[32018] = "livetbs";
			tsidtable[32019] = "liventv";
			tsidtable[32020] = "liveanb";
			tsidtable[32021] = "livecx";
			tsidtable[32032] = "livenhk";
			tsidtable[32038] = "livewkwest";
			tsidtable[32048] = "livenhk";
			tsidtable[32054] = "livewkwest";
			tsidtable[32064] = "livenhk";
			tsidtable[32070] = "livewkwest";
			tsidtable[32080] = "livenhk";
			tsidtable[32086] = "livewkwest";
			tsidtable[32096] = "livenhk";
			tsidtable[32102] = "livewkwest";
			tsidtable[32112] = "livenhk";
			tsidtable[32118] = "livetx";
			tsidtable[32128] = "livenhk";
			tsidtable[32134] = "livetx";
			tsidtable[32144] = "livenhk";
			tsidtable[32150] = "livewkwest";
			tsidtable[32160] = "livenhk";
			tsidtable[32161] = "liveetv";
			tsidtable[32162] = "liventv";
			tsidtable[32163] = "livecx";
			tsidtable[32164] = "livetbs";
			tsidtable[32176] = "livenhk";
			tsidtable[32177] = "liveetv";
			tsidtable[32178] = "liventv";
			tsidtable[32179] = "livecx";
			tsidtable[32192] = "livenhk";
			tsidtable[32193] = "liveetv";
			tsidtable[32194] = "livetbs";
			tsidtable[32195] = "livecx";
			tsidtable[32196] = "liventv";
			tsidtable[32197] = "liveanb";
			tsidtable[32208] = "livenhk";
			tsidtable[32209] = "liveetv";
			tsidtable[32210] = "liventv";
			tsidtable[32211] = "liveanb";
			tsidtable[32212] = "livetbs";
			tsidtable[32213] = "livecx";
			tsidtable[32224] = "livenhk";
			tsidtable[32230] = "livetx";
			tsidtable[32240] = "livenhk";
			tsidtable[32241] = "liveetv";
			tsidtable[32242] = "liventv";
			tsidtable[32243] = "livetbs";
			tsidtable[32256] = "livenhk";
			tsidtable[32257] = "liveetv";
			tsidtable[32258] = "livetbs";
			tsidtable[32259] = "livecx";
			tsidtable[32260] = "liveetv";
			tsidtable[32261] = "liveanb";
			tsidtable[32272] = "livenhk";
			tsidtable[32273] = "liveetv";
			tsidtable[32274] = "liventv";
			tsidtable[32275] = "liveanb";
			tsidtable[32276] = "livetbs";
			tsidtable[32277] = "livecx";
			// These six ids map to the same board and are told apart only by filtertable.
			tsidtable[32295] = "weekly";//テレ玉
			tsidtable[32311] = "weekly";
			tsidtable[32327] = "weekly";//千葉テレビ
			tsidtable[32336] = "livenhk";
			tsidtable[32359] = "weekly";//群馬テレビ
			tsidtable[32375] = "weekly";
			tsidtable[32391] = "weekly";//TOKYO MX
			tsidtable[32400] = "livenhk";
			tsidtable[32401] = "liveetv";
			tsidtable[32402] = "liventv";
			tsidtable[32403] = "livetbs";
			tsidtable[32404] = "liveanb";
			tsidtable[32416] = "livenhk";
			tsidtable[32417] = "liveetv";
			tsidtable[32418] = "livecx";
			tsidtable[32419] = "liventv";
			tsidtable[32420] = "liveanb";
			tsidtable[32421] = "livetbs";
			tsidtable[32432] = "livenhk";
			tsidtable[32433] = "liveetv";
			tsidtable[32434] = "livetbs";
			tsidtable[32435] = "liventv";
			tsidtable[32436] = "livecx";
			tsidtable[32437] = "liveanb";
			tsidtable[32448] = "livenhk";
			tsidtable[32449] = "liveetv";
			tsidtable[32450] = "liventv";
			tsidtable[32451] = "liveanb";
			tsidtable[32452] = "livetbs";
			tsidtable[32453] = "livecx";
			tsidtable[32464] = "livenhk";
			tsidtable[32465] = "liveetv";
			tsidtable[32466] = "liventv";
			tsidtable[32467] = "livecx";
			tsidtable[32468] = "liveanb";
			tsidtable[32480] = "livenhk";
			tsidtable[32481] = "liveetv";
			tsidtable[32482] = "livetbs";
			tsidtable[32483] = "livecx";
			tsidtable[32484] = "liventv";
			tsidtable[32485] = "liveanb";
			tsidtable[32496] = "livenhk";
			tsidtable[32497] = "liveetv";
			tsidtable[32498] = "livetbs";
			tsidtable[32499] = "liventv";
			tsidtable[32500] = "liveanb";
			tsidtable[32501] = "livecx";
			tsidtable[32502] = "livetx";
			tsidtable[32512] = "livenhk";
			tsidtable[32513] = "liveetv";
			tsidtable[32514] = "livetbs";
			tsidtable[32515] = "liventv";
			tsidtable[32516] = "liveanb";
			tsidtable[32517] = "livecx";
			tsidtable[32518] = "livetx";
			tsidtable[32528] = "livenhk";
			tsidtable[32529] = "liveetv";
			tsidtable[32530] = "livetbs";
			tsidtable[32531] = "liventv";
			tsidtable[32532] = "liveanb";
			tsidtable[32533] = "livecx";
			tsidtable[32534] = "livetx";
			tsidtable[32544] = "livenhk";
			tsidtable[32545] = "liveetv";
			tsidtable[32546] = "livetbs";
			tsidtable[32547] = "liventv";
			tsidtable[32548] = "liveanb";
			tsidtable[32549] = "livecx";
			tsidtable[32550] = "livetx";
			tsidtable[32560] = "livenhk";
			tsidtable[32561] = "liveetv";
			tsidtable[32562] = "livetbs";
			tsidtable[32563] = "liventv";
			tsidtable[32564] = "liveanb";
			tsidtable[32565] = "livecx";
			tsidtable[32566] = "livetx";
			tsidtable[32576] = "livenhk";
			tsidtable[32577] = "liveetv";
			tsidtable[32578] = "livetbs";
			tsidtable[32579] = "liventv";
			tsidtable[32580] = "liveanb";
			tsidtable[32581] = "livecx";
			tsidtable[32582] = "livetx";
			tsidtable[32592] = "livenhk";
			tsidtable[32593] = "liveetv";
			tsidtable[32594] = "livetbs";
			tsidtable[32595] = "liventv";
			tsidtable[32596] = "liveanb";
			tsidtable[32597] = "livecx";
			tsidtable[32598] = "livetx";
			tsidtable[32658] = "livecx";
			tsidtable[32659] = "livetbs";
			tsidtable[32660] = "liventv";
			tsidtable[32674] = "liventv";
			tsidtable[32675] = "liveanb";
			tsidtable[32676] = "livetbs";
			tsidtable[32677] = "livetx";
			tsidtable[32678] = "livecx";
			tsidtable[32690] = "livetbs";
			tsidtable[32691] = "liventv";
			tsidtable[32692] = "liveanb";
			tsidtable[32693] = "livecx";
			tsidtable[32694] = "livetx";
			tsidtable[32705] = "liveetv";
			tsidtable[32706] = "livecx";
			tsidtable[32707] = "livetbs";
			tsidtable[32708] = "liveanb";
			tsidtable[32709] = "liventv";
			tsidtable[32721] = "liveetv";
			tsidtable[32722] = "livetbs";
			tsidtable[32723] = "liveanb";
			tsidtable[32724] = "livecx";
			tsidtable[32725] = "liventv";
			tsidtable[32736] = "livenhk";
			tsidtable[32737] = "liveetv";
			tsidtable[32738] = "liventv";
			tsidtable[32739] = "livetbs";
			tsidtable[32740] = "livecx";
			tsidtable[32741] = "liveanb";
			tsidtable[32742] = "livetx";
			
			// Keys without an entry here yield a null filter from SearchBoardUriFromServiceId.
			filtertable[32391] = "MX";
			filtertable[32375] = "tvk";
			filtertable[32327] = "チバ";
			filtertable[32295] = "テレ玉";
			filtertable[32359] = "群馬";
			filtertable[32311] = "とちぎ";
			
			// This must run after tsidtable is filled. Distinct drops repeated names before
			// parsing, so each name is parsed once, and ToArray fixes the result for all later
			// calls.
			relatedboards = tsidtable.Values.Distinct().Select(name => GetBoardKeyFromName(name)).ToArray();
		}
		
		/// <summary>
		/// Joins a fixed scheme, host and the board name into one string before parsing.
		/// GetRelatedBoards and SearchBoardUriFromServiceId both build keys here, so their keys for
		/// one name come from identical text.
		/// </summary>
		static BoardKey GetBoardKeyFromName(string name)
		{
			return BoardKey.Parse("http://" + "2ch" + ".net/" + name);
		}
		
		/// <summary>
		/// Assigned once in the static constructor and never changed afterwards.
		/// </summary>
		static readonly BoardKey[] relatedboards;
		
		
		/// <summary>
		/// Returns the cached array, so no parsing happens per call and callers get the same
		/// instance each time.
		/// </summary>
		public static IEnumerable<BoardKey> GetRelatedBoards()
		{
			return relatedboards;
		}
		
		/// <summary>
		/// Looks up by tsid, despite the name. Example: 32391 gives the weekly board and filter MX,
		/// and 30848 gives the livenhk board with a null filter. An unknown id returns false with a
		/// default key and a null filter.
		/// </summary>
		public static bool SearchBoardUriFromServiceId(int tsid, out BoardKey boardKey, out string filter)
		{
			string name;
			// TryGetValue avoids the exception the indexer would raise for a missing key.
			if(tsidtable.TryGetValue(tsid, out name)){
				boardKey = GetBoardKeyFromName(name);
				// The bool result is ignored; a missing entry leaves filter null.
				filtertable.TryGetValue(tsid, out filter);
				return true;
			}
			// Both out values must be assigned on every path; these mark a miss.
			boardKey = default(BoardKey);
			filter = null;
			return false;
		}
		
		/// <summary>
		/// Each failed step returns null rather than throwing: no provider list, no provider titled
		/// providerTitle, or no snapshot obtainable.
		/// </summary>
		public static Board GetBoardFromKey(BoardKey boardkey, string providerTitle = "2ch")
		{
			
			if(Provider.Providers == null)
			    return null;
			// The title comparison is exact and case-sensitive, and the first match wins.
			var getProvider = Provider.Providers.FirstOrDefault(p => p.Title == providerTitle);
			if(getProvider == null)
				return null;
			
			// When the provider has no snapshot yet, one is queried first. Only a null result
			// stops here, after which LatestSnapshot is read.
			if(!getProvider.HasSnapshot){
				var snapshot = getProvider.QueryLatestSnapshot();
				if(snapshot == null)
					return null;
			}
			
			// Picks the first entry whose Key equals boardkey.
			var bi = getProvider.LatestSnapshot.BoardCollection.FirstOrDefault(bi_ => bi_.Key == boardkey);
			// An entry with a null Serive yields null instead of a board.
			if(bi.Serive == null)
				return null;
			
			return bi.GetBoard();
			
		}
	}
}
