using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Beldefen.Core;
using static Beldefen.Core.Profiles;

namespace Beldefen;

/// <summary>
/// A certificate the signer can use, either one of the signer's own or the demo key.
/// </summary>
internal sealed record Candidate(
	string Name, string? Issuer, DateTimeOffset NotAfter, bool Qualified, bool Valid,
	string? Thumbprint, string Fingerprint)
{

	/// <summary>
	/// Only the demo candidate is built without a thumbprint, and Sign uses this to choose between
	/// the in-memory key and the Windows store.
	/// </summary>
	public bool IsDemo => Thumbprint is null;

	/// <summary>The candidate as a profile sees a certificate: enough to decide, and nothing more.</summary>
	public ProfileSigning.Candidate ForProfile =>
		new(Fingerprint, Valid, Qualified, IsDemo, NotAfter);

	public string Label => IsDemo ? string.Format(L.Get("DemoCandidate"), Name) : Name;
}

/// <summary>
/// Everything the signing screen lets the signer choose from: which profiles exist, which
/// certificates they could sign with, and how those two decide between them.
/// </summary>
internal sealed class SigningChoices
{

	/// <summary>
	/// The signer's own certificates that can sign documents, followed by the demo key, which is
	/// always offered.
	/// </summary>
	public required List<Candidate> Candidates { get; init; }

	public required ProfileList Profiles { get; init; }

	public required (IReadOnlyList<X509Certificate2> Chain, AsymmetricAlgorithm Key) Demo { get; init; }

	public required bool CanConfirm { get; init; }

	public static async Task<SigningChoices> LoadAsync()
	{

		var canConfirm = await Hello.CanConfirmAsync();

		var candidates = new List<Candidate>();
		// If reading the Windows identities throws a CoreException, the list keeps only the demo
		// key, so Candidates is never empty.
		try
		{
			// Runs on the thread pool so reading the certificate store does not block the calling
			// thread.
			var persisted = await Task.Run(SigningCore.WindowsIdentities);
			candidates.AddRange(persisted
				.Where(i => i.ForDocumentSigning)
				.Select(i => new Candidate(
					i.Name, i.Issuer, i.NotAfter, i.Qualified, i.Valid, i.Thumbprint,
					ProfileSigning.Fingerprint(i.Thumbprint) ?? "")));
		}
		catch (CoreException)
		{}

		var demo = DemoIdentity.Load();
		candidates.Add(new Candidate(
			demo.Chain[0].GetNameInfo(X509NameType.SimpleName, false), null, demo.Chain[0].NotAfter,
			false, true, null, ProfileSigning.Fingerprint(demo.Chain[0])!));

		var profiles = await Task.Run(() => Beldefen.Core.Profiles.Load(App.Place.SettingsFolder, L.Get("DefaultProfileName")));

		return new SigningChoices
		{
			Candidates = candidates,
			Profiles = profiles,
			Demo = demo,
			CanConfirm = canConfirm,
		};
	}

	/// <summary>
	/// The candidates are passed to Choose in list order, so the index it returns picks from
	/// Candidates directly.
	/// </summary>
	public Candidate Pick(Profile profile) =>
		Candidates[ProfileSigning.Choose(profile, Candidates.Select(c => c.ForProfile).ToList())];

	/// <summary>What the profile's stamp looks like for this candidate.</summary>
	public byte[] Stamp(Profile profile, Candidate candidate, DateTimeOffset date, PdfRect rect) =>
		SigningCore.StandardStamp(
			ProfileSigning.Stamp(profile, candidate.Name, date, candidate.IsDemo, rect),
			ProfileSigning.StampPicture(profile,
				Profiles.Images.GetValueOrDefault(profile.Id)));

	/// <summary>
	/// Signs the document with the candidate, with the profile's stamp at each of the places.
	/// </summary>
	public byte[] Sign(byte[] pdf, Profile profile, Candidate candidate,
		IReadOnlyList<Placement> places, DateTimeOffset date)
	{

		var (options, overlays) = ProfileSigning.Sign(profile, places,
			rect => Stamp(profile, candidate, date, rect));

		// A non-demo candidate always has a thumbprint, so the null-forgiving operator holds here.
		return candidate.IsDemo
			? SigningCore.SignWithKey(pdf, options, overlays, Demo.Chain, Demo.Key)
			: SigningCore.SignWithWindowsIdentity(pdf, options, overlays, candidate.Thumbprint!, true);
	}

	/// <summary>What the signer is told about the chosen certificate and the file it makes.</summary>
	public string Summary(Candidate selected, Profile profile)
	{
		// A non-demo certificate that is not valid shows only its expiry date; a missing issuer
		// shows as a dash.
		var about = selected.IsDemo
			? L.Get("DemoExplained")
			: selected.Valid
				? string.Format(L.Get(selected.Qualified ? "IssuerQualified" : "IssuerValidUntil"),
					selected.Issuer ?? "–", selected.NotAfter.ToLocalTime().ToString("D", System.Globalization.CultureInfo.CurrentCulture))
				: string.Format(L.Get("ExpiredOn"),
					selected.NotAfter.ToLocalTime().ToString("D", System.Globalization.CultureInfo.CurrentCulture));

		// The Hello note appears only when this certificate needs confirmation and Hello was
		// unavailable at load time.
		return string.Concat(about, "\n",
			L.Get(profile.LongTermValidation ? "WithLtvNewFile" : "NewFileOnly"),
			Hello.Confirms(selected.IsDemo) && !CanConfirm ? "\n" + L.Get("HelloNotSetUp") : "");
	}
}
