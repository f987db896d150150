namespace GpsToolsNETcf
{
	public delegate void Generic(NmeaSentence objSentence);
	public delegate void OnComStatus(ComStatus objComStatus);
	public delegate void OnGpsFix(GpsFix objGpsFix);
	public delegate void OnMovement(Movement objMovement);
	public delegate void OnQuality(Quality objQuality);
	public delegate void OnSatellites(Satellites objSatellites);
}
