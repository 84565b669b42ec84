namespace ElroVio.Data;

/// <summary>Borç/alacak ekran özeti — hafif okuma DTO'su.</summary>
public record BorcAlacakOzet(
	double ToplamAlacak,
	double ToplamBorc,
	double GecikenAlacak,
	double GecikenBorc,
	int AlacakliCariSayisi,
	int BorcluCariSayisi,
	int GecikenAlacakSayisi,
	int GecikenBorcSayisi);
