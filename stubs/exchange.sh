#!/bin/bash
# Sustituto de un servidor Exchange: prepara en la carpeta $1 (MONO_REGISTRY_PATH=$1) el registro que lee
# DesinstaladorTransporte y un agents.config con los dos agentes de ObvoVik y uno de otro fabricante.
# Uso: exchange.sh <carpeta> <2003|2007|2010|2013>
set -e
mkdir -p "$1/bin"
dir=$(cd "$1" && pwd)

clave()
{
    mkdir -p "$dir/LocalMachine/$1"
    echo "<values>$2</values>" > "$dir/LocalMachine/$1/values.xml"
}

valor()
{
    echo "<value name=\"$1\" type=\"$2\">$3</value>"
}

snapin()
{
    clave software/microsoft/powershell/1/powershellsnapins/microsoft.exchange.management.powershell.$1 \
        "$(valor Version string $2)$(valor ApplicationBase string "$dir/bin")"
}

case "$2" in
    2003) clave software/microsoft/exchange/setup "$(valor NewestBuild int 6944)" ;;
    2007) snapin admin 8.0.0.0 ;;
    2010) snapin e2010 14.0.0.0 ;;
    2013) snapin e2010 15.0.0.0 ;;
    *) echo "Version de Exchange desconocida: $2" >&2; exit 1 ;;
esac
estado=
[ "$2" = 2003 ] || estado=$(valor Status string Running)
clave system/currentcontrolset/services/msexchangetransport "$(valor ImagePath string 'C:\Exchange\Bin\MSExchangeTransport.exe')$estado"

cat > "$dir/bin/agents.config" <<FIN
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <mexRuntime>
    <agentList>
      <agent name="Transport Rule Agent" baseType="Microsoft.Exchange.Data.Transport.Routing.RoutingAgentFactory" classFactory="Microsoft.Exchange.MessagingPolicies.TransportRuleAgent.TransportRuleAgentFactory" enabled="true" />
      <agent name="ObvoVik for Exchange Servers Routing Agent" baseType="Microsoft.Exchange.Data.Transport.Routing.RoutingAgentFactory" classFactory="ObvoVik.Exchange.TransportAgent.PSINExRoutingAgentFactory" enabled="true" />
      <agent name="ObvoVik for Exchange Servers SMTP Agent" baseType="Microsoft.Exchange.Data.Transport.Smtp.SmtpReceiveAgentFactory" classFactory="ObvoVik.Exchange.TransportAgent.PSINExSMTPReceiveAgentFactory" enabled="true" />
    </agentList>
  </mexRuntime>
</configuration>
FIN
