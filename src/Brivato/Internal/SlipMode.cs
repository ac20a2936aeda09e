/*
 * Two slip modes with fixed integer values: Terminal is 0, RRO is 1.
 */
using Brivato;
using Brivato.Internal;


namespace Brivato.Internal {
	enum SlipMode : int {
		Terminal = 0,
		RRO = 1,
	}
}
