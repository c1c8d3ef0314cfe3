namespace Dorneno
{
	/// <summary>
	/// Keep these const: the assembly attributes use them, and attribute arguments accept only
	/// compile-time constants, including these concatenations.
	/// </summary>
	class CompanyDefaults
	{
		/// <summary> Gets the default company name. </summary>
		public const string CompanyName = "Northwind Software";

		/// <summary> Gets the default product name. </summary>
		public const string ProductName = "Dorneno Ldap";

		/// <summary> Gets the default copyright notice. </summary>
		public const string CopyrightNotice = "Copyright © 2017 " + CompanyName;

		/// <summary> Gets the default trademark notice. </summary>
		public const string TrademarkNotice = CompanyName + " is the trademark and/or registered trademark of Northwind Software";
	}
}
