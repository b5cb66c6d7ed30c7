#!/usr/bin/env bash
# Makes the demo PKI once after a clone (key password "heslo") and fills the publishing server's folder.
# Every key and certificate that the six programs read is named here; all of them are ignored by git.
set -euo pipefail
cd "$(dirname "$0")"
if [ -f pki/ca.pem ]; then echo "make-keys.sh: the demo keys exist already"; exit 0; fi
mkdir -p pki 001_DocasneUloziskoHlasov/Certs 006_VolebnaAplikacia/voters PublikacnyServer
PASS=heslo

# root CA
openssl req -x509 -newkey rsa:2048 -keyout pki/ca.key -passout pass:$PASS -subj "/CN=Demo Root CA" \
  -set_serial 1 -days 3650 -out pki/ca.pem 2>/dev/null
openssl x509 -in pki/ca.pem -outform DER -out 001_DocasneUloziskoHlasov/caRootCert.der

# issue <bits> <serial> <common name> <key file> <certificate file (DER)>
issue() {
  openssl req -new -newkey rsa:$1 -keyout "$4" -passout pass:$PASS -subj "/CN=$3" -out pki/req.csr 2>/dev/null
  openssl x509 -req -in pki/req.csr -CA pki/ca.pem -CAkey pki/ca.key -passin pass:$PASS -set_serial $2 \
    -days 3650 -outform DER -out "$5" 2>/dev/null
}

# timestamp provider (002) and the timestamp server's copy (005, with the passphrase its code fixes)
issue 2048 2 "Casova peciatka" 002_PoskytovatelCasovejPeciatky/timestampKey.pem 002_PoskytovatelCasovejPeciatky/timestampCert.der
cp 002_PoskytovatelCasovejPeciatky/timestampCert.der 005_TimeStampServer/timestampCert.DER
openssl pkey -in 002_PoskytovatelCasovejPeciatky/timestampKey.pem -passin pass:$PASS -aes256 \
  -passout pass:PRIVATE_KEY_PASSPHRASE -out 005_TimeStampServer/timestampCert.pem

# network server SiS (004): blind signature of the NIH
issue 2048 3 "SiS slepy podpis" 004_SietovyServer/blindSignatureKey.pem 004_SietovyServer/blindSignatureCert.der

# counting server ScS (003): the key of the first envelope
issue 4096 4 "ScS elektronicke volby" 003_ScitaciServer/evotingKey.pem pki/evotingCert.der

# temporary vote store DUH (001): the temporary TOSS certificates 1..N (N = totalSisCertificateNumber)
for i in 1 2 3; do
  issue 4096 $((100 + i)) "TOSS $i" 001_DocasneUloziskoHlasov/Certs/$i.pem 001_DocasneUloziskoHlasov/Certs/$i.der
done

# voters: voters/<name>.DER with its key voters/<name>.pem
for i in 1 2; do
  issue 2048 $((1000 + i)) "Volic $i" 006_VolebnaAplikacia/voters/volic$i.pem 006_VolebnaAplikacia/voters/volic$i.DER
done

# publishing server: the candidate list and the three certificates
N=$(sed -n 's:.*<totalSisCertificateNumber>\(.*\)</totalSisCertificateNumber>.*:\1:p' 001_DocasneUloziskoHlasov/duhConfig.xml)
cp 003_ScitaciServer/candidateList.xml PublikacnyServer/candidateList.xml
cp pki/evotingCert.der PublikacnyServer/firstEnvelopeCert.der
cp 001_DocasneUloziskoHlasov/Certs/$N.der PublikacnyServer/thirdEnvelopeCert.der
cp 004_SietovyServer/blindSignatureCert.der PublikacnyServer/blindSignatureCert.der
rm -f pki/req.csr
echo "make-keys.sh: demo keys made (password $PASS)"
