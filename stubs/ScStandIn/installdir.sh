#!/bin/bash
# Host-side preparation of the folder the installer (006) runs in; run it there before SetUp_Agas2.exe. Mono maps
# the backslashes of absolute paths only, so the installer's relative C:\CHXDTCTY paths get literal names here:
# the folder name C:\CHXDTCTY is a link to C:/CHXDTCTY (where the copy lands), and each service exe the installer
# looks for is a link to its copy there.
mkdir -p C:/CHXDTCTY
ln -sfn C:/CHXDTCTY 'C:\CHXDTCTY'
for s in AgasGateway/AgasGatewaySvc PumpService/PumpService TankService/Tankservice; do
  ln -sfn "C:/CHXDTCTY/$s.exe" "C:\\CHXDTCTY\\${s%/*}\\${s#*/}.exe"
done
