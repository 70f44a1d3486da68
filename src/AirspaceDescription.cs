/*
 * Maps airspace type codes to long English descriptions, and rewraps any text into lines of at
 * most nine words each for display in a tooltip. The table is a public static dictionary, filled
 * once by its collection initializer. The formatting helper is a pure function of its input. In
 * the shown code the two members do not call each other, so a caller would look up a code and then
 * pass the text to the helper.
 */
using System.Collections.Generic;
using System.Linq;

namespace AirspacesPlugin
{
	/// <summary>
	/// Holds only static members, so every caller shares the same description table and the same
	/// formatting helper.
	/// </summary>
	class AirspaceDescription
	{
		/// <summary>
		/// Discards the input's own layout and rebuilds it as lines of nine words joined by the
		/// platform newline; a null input throws a NullReferenceException from Split, and an empty
		/// string comes back as an empty string.
		/// </summary>
		public static string FormatForTooltip(string input)
        {
			return string.Join(System.Environment.NewLine, input
					.Split()
					.Select((word, index) => new { word, index })
					.GroupBy(x => x.index / 9)
					.Select(grp => string.Join(" ", grp.Select(x => x.word))));
		}
		/// <summary>
		/// Keys are compared with the default case-sensitive string comparer, so "ctr" does not
		/// match "CTR", and a key may hold spaces and punctuation, as "CTR CLASS: D" does. The
		/// initializer adds each pair with Add, so a repeated key throws when the class is first
		/// initialized instead of overwriting the earlier entry. Looking up a key that is not
		/// listed with the indexer throws KeyNotFoundException, while TryGetValue returns false.
		/// Several codes map to an empty string, which the helper turns into an empty tooltip. Some
		/// texts separate the title from the body with a tab and others with a colon; after
		/// wrapping, a tab becomes just another word break. Because the field is public, static and
		/// not readonly, any code can add to the shared table, change its entries or replace it.
		/// </summary>
		public static Dictionary<string, string> descriptions = new Dictionary<string, string>
		{
			{
				"Q",
				"Danger Area\tA danger area is an airspace of defined dimensions within which activities dangerous to the flight of aircraft may exist at specified times. (ICAO Annex 11: Air Traffic Services)\r\n\r\nMost danger areas are operated by military authorities. The vertical and lateral dimensions of danger areas are publicised in national Aeronautical Information Publications (AIPs) together with the hours of operation where applicable.\r\n\r\nDanger areas are established around areas where hazardous operations are likley to take place. These include, for example, military exercises involving live firing, parachute dropping, violent and unpredictable aircraft manoeuvres, or the use of unmanned aerial systems(UAS)." +
				"\r\n\r\nNormal practice is to include a buffer zone around the planned area of activity within the physical dimensions of the danger area. Usually, the danger area is monitored by the responsible authorities who cease operations if unauthorised penetration occurs. However, it is the responsibility of pilots to avoid penetration of danger areas.\r\n\r\nHistorically, many danger areas and Restricted Areas have been inactive for much of the time for which they have been notified as being active. This has led to the development of the Flexible Use of Airspace (FUA) Concept to optimise the use of airspace within Europe.\r\n\r\nWith the application of the FUA Concept, airspace is no longer designated as \"civil\" or \"military\" airspace, but considered as one continuum and allocated according to user requirements.\r\n\r\nThe FUA Concept allows the maximum shared use of airspace through enhanced civil/military co-ordination. The application of the FUA Concept ensures that any airspace segregation is temporary and based on real use for a specified time period."
			},
			{
				"R",
				"Restricted Area\tDenote the existence of unusual, often invisible, hazards to aircraft such as artillery firing, aerial gunnery, or guided missiles. Restricted airspace is an area of airspace typically used by the military in which the local controlling authorities have determined that air traffic must be restricted or prohibited for safety or security concerns. It is one of many types of special use airspace designations and is depicted on aeronautical charts with the letter \"R\" followed by a serial number."
			},
			{
				"D",
				"Class D\t Operations may be conducted under IFR, SVFR, or VFR. All flights are subject to ATC clearance (country-specific variations notwithstanding). Aircraft operating under IFR and SVFR are separated from each other, and are given traffic information in respect of VFR flights. Flights operating under VFR are given traffic information in respect of all other flights."
			},
			{
				"P",
				"Prohibited Area\tEstablished for security or other reasons associated with the national welfare. A prohibited airspace is an area (volume) of airspace within which flight of aircraft is not allowed, usually due to security concerns. It is one of many types of special use airspace designations and is depicted on aeronautical charts with the letter \"P\" followed by a serial number. It differs from restricted airspace in that entry is typically forbidden at all times from all aircraft and is not subject to clearance from ATC or the airspace's controlling body."
			},
			{ "TSA", " Temporary Segregated Area: A defined volume of airspace normally under the jurisdiction of one aviation authority and temporarily segregated, by common agreement, for the exclusive use by another aviation authority and through which other traffic will not be allowed to transit." },
			{ "E", "Class E: Operations may be conducted under IFR, SVFR, or VFR. Aircraft operating under IFR and SVFR are separated from each other, and are subject to ATC clearance. Flights under VFR are not subject to ATC clearance. As far as is practical, traffic information is given to all flights in respect of VFR flights." },
			{ "G", "Class G: Operations may be conducted under IFR or VFR. ATC has no authority but VFR minimums are to be known by pilots. Traffic Information may be given as far as is practical in respect of other flights." },
			{ "A", "Class A\t All operations must be conducted under IFR. All aircraft are subject to ATC clearance. All flights are separated from each other by ATC." },
			{ "ZP", "" },
			{ "C", "Class C\t  Operations may be conducted under IFR, SVFR, or VFR. All aircraft are subject to ATC clearance (country-specific variations notwithstanding). Aircraft operating under IFR and SVFR are separated from each other and from flights operating under VFR, but VFR flights are not separated from each other. Flights operating under VFR are given traffic information in respect of other VFR flights." },
            { "TRA", "Airspace temporarily reserved and allocated for the exclusive use of specific user during a determined period of time." },
			{ "CTR", "Control Zone\tA controlled airspace extending upwards from the surface to an upper limit. In aviation, a control zone (CTR) is a volume of controlled airspace, usually situated below a control area, normally around an airport, which extends from the surface to a specified upper limit, established to protect air traffic operating to and from that airport. Because CTRs are, by definition, controlled airspace, aircraft can only fly in it after receiving a specific clearance from air traffic control. This means that air traffic control at the airport know exactly which aircraft are in that airspace, and can take steps to ensure aircraft are aware of each other, either using separation or by passing traffic information." },
			{ "GP", "glider prohibited" },
			{ "GAW", "" },
			{ "UNKNOWN", "" },
			{
				"TMZ",
				"Transponder Mandatory Zone means airspace of defined dimensions wherein the carriage and operation of transponder equipment is mandatory.\r\n\r\nAll flights operating in airspace designated by the competent authority as a TMZ shall carry and operate Secondary Surveillance Radar (SSR) transponders capable of operating on Modes A and C or on Mode S, unless in compliance with alternative provisions prescribed for that particular airspace by the Air Navigation Service Provider (ANSP)\r\n\r\nA pilot wishing to operate in a TMZ without serviceable transponder equipment may be granted access subject to specific arrangements agreed with the TMZ Controlling Authority."
			},
			{ "W", "Wave Window. These specific airspace blocks may be opened by ATC to allow sailplanes to fly in the lee waves of mountains" },
			{
				"RMZ",
				"Radio Mandatory Zone (RMZ) means airspace of defined dimensions wherein the carriage and operation of radio equipment is mandatory.\r\n\r\nVFR flights operating in parts of Classes E, F or G airspace and Instrument Flight Rules (IFR) flights operating in parts of Classes F or G airspace designated as a radio mandatory zone (RMZ) by the competent authority shall maintain continuous air-ground voice communication watch and establish two-way communication, as necessary, on the appropriate communication channel, unless in compliance with alternative provisions prescribed for that particular airspace by the competent authority.\r\n\r\nBefore entering a radio mandatory zone, an initial call containing the designation of the station being called, call sign, type of aircraft, position, level, the intentions of the flight and other information as prescribed by the competent authority, shall be made by pilots on the appropriate communication channel."
			},
			{ "F", "Class F: Operations may be conducted under IFR or VFR. ATC separation will be provided, so far as practical, to aircraft operating under IFR. Traffic Information may be given as far as is practical in respect of other flights." },
			{ "GS", "" },
			{ "RAS", "In Class F and Class G airspace a Radar Advisory Service \r\n(RAS), a Radar Information Service (RIS) and Approach Control \r\nService may be available from Air Traffic Service Units. Pilots are \r\nurged to make use of these services, details of which are published \r\nin AICs and other documents." },
			{ "OTHER", "" },
			{ "UNCLASSIFIED", "" },
			{ "B", "Class B\t Operations may be conducted under IFR, SVFR, or VFR. All aircraft are subject to ATC clearance. All flights are separated from each other by ATC." },
			{ "GSEC", "" },
			{ "CTR CLASS: D", "" }
		};
	}
}
