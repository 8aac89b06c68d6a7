namespace ConsoleEvents
{
	/// <summary>
	/// The game's achievements. The values index SteamAchievements' table and the names are the
	/// platform's achievement ids, so keep both in step with that table.
	/// </summary>
	public enum Achievement
	{
		None,
		WorkingClassHero,
		Outlaw,
		ObscureDissident,
		VCRvsCommunism,
		GarageDays,
		HighHopes,
		StepIntoTheLight,
		Fez,
		UnexpectedJourney,
		RememberRemember,
		AtTheGates,
		InGodWeTrust,
		WhosThere,
		DeadManWalking
	}
}
