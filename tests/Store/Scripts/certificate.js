// The core app opens the certificate window (the test answers it), then logs that it closed.
velveto.internal.downloadCertificate();
velveto.util.log('certificate: window closed');
