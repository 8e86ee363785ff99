/*
 * Supplies an ICertificatePolicy whose one callback ignores the service point, certificate and
 * request and accepts every certificate, so that servers with their own certificates are reached.
 */
namespace JaltaRio
{
	/// <summary>
	/// Certificate policy that accepts every certificate, whatever its validation problem.
	/// </summary>

	public class TrustAllCertificatePolicy : System.Net.ICertificatePolicy
	{
		public TrustAllCertificatePolicy() {}
		public bool CheckValidationResult(System.Net.ServicePoint sp, System.Security.Cryptography.X509Certificates.X509Certificate cert, 
			System.Net.WebRequest req, int problem)
		{
			return true;
		}
	}
}
