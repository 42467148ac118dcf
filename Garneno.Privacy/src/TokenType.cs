/*
 * Kinds of sensitive value a detector reports through its Type property: network, personal,
 * financial, credential.
 */
namespace Garneno.Privacy;

public enum TokenType
{
	Custom,
	Ipv4,
	Ipv6,
	Fqdn,
	Hostname,
	Email,
	Phone,
	Ssn,
	CreditCard,
	DateOfBirth,
	PersonalName,
	MedicalId,
	ApiKey,
	Jwt,
	ConnectionString,
	PrivateKeyBlock,
	MacAddress,
	UrlCredentials,
	Iban,
	CryptoWallet,
	WindowsSid,
	Username,
	ConfigIdentity,
}
