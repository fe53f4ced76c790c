/*
 * Defines a two-value classification, Primary or Secondary, for use elsewhere in setup.
 */
namespace Inf2Setup {
	enum Kind { Primary, Secondary }
}
