/*
 * An empty class with no members and no declared base type.
 */
namespace ManicTime.Client.Storage.SslCertificates
{
	public class SslCertificateException
	{
	}
}
