/*
 * A list of troop members, with lookups and removal by transponder serial through
 * TroopMember.ContainsTransponder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Checkbox20_CommonTypes;

namespace Checkbox20.Engine {
	public class TroopMembers : List<TroopMember> {
		#region ~=ÜKonstruktorÜ=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

		public TroopMembers() {
		}

		public TroopMembers(IEnumerable<TroopMember> troopMembers) : base(troopMembers) {
		}

		#endregion ~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

		#region ~=Ü!!veraltet!!Ü==~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~

		public bool ContainsMember(Transponder transponder) {
			return this.Any(tm => tm.ContainsTransponder(transponder));
		}

		public TroopMember GetMember(Transponder transponder) {
			// SingleOrDefault throws InvalidOperationException if two members share a serial, and
			// returns null when none matches.
			return this.SingleOrDefault(tm => tm.ContainsTransponder(transponder));
		}

		public void RemoveMember(Transponder transponder) {
			TroopMember tm = this.SingleOrDefault(t => t.ContainsTransponder(transponder));
			// When no member matches, this throws ArgumentException naming the transponder,
			// instead of returning quietly.
			if (tm == null) {
				throw new ArgumentException("TroopMember \"" + transponder.Name + "\" does not exists in current troop!");
			}
			Remove(tm);
		}

		#endregion ~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~=~
	}
}
