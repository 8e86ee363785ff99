/*
 * Supplies an ICertificatePolicy whose one callback ignores the service point, certificate and
 * request and decides on the problem code alone.
 */
namespace JaltaRio
{
	/// <summary>
	/// Certificate policy that accepts only certificates without validation problems.
	/// </summary>

	public class TrustAllCertificatePolicy : System.Net.ICertificatePolicy
	{
		public TrustAllCertificatePolicy() {}
		public bool CheckValidationResult(System.Net.ServicePoint sp, System.Security.Cryptography.X509Certificates.X509Certificate cert, 
			System.Net.WebRequest req, int problem)
		{
			return problem == 0;
		}
	}
}
