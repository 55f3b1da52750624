/*
 * Object model that XmlSerializer writes. A Personalarkiv holds one Arkivobjekttyp with name,
 * personal number and categories, and each category lists files by name and link.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.Welsanix
{
public class Arkivobjekttyp
{ 
    public string Namn { get; set; }
    public string Personnummer { get; set; }
    public List<Handlingstyp> Handlingstyper { get; set; }
}

public class Handlingstyp
{ 
    public string Kategori { get; set; }
    public List<Fil> Filer { get; set; }
}

public class Fil
{
	public string Filnamn { get; set; }
	public string Lank { get; set; }
}

public class Personalarkiv
{
	public Arkivobjekttyp Arkivobjekttyp { get; set; }
}
}
