#!/usr/bin/env python3
"""Stand-in for the SMS web gateway that UNOSvc calls (NotificationServerUrl): a small HTTP server on
127.0.0.1 that prints each message it gets (the query's to and message) and answers 200 to every
GET, the connectivity check included. The service reaches it as its proxy: http_proxy=http://127.0.0.1:PORT.
Usage: python3 stubs/sms_gateway.py [PORT]   (default 8080)"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit


class Gateway(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlsplit(self.path).query)
        if 'to' in query and 'message' in query:
            print('SMS to %s:\n%s' % (query['to'][0], query['message'][0]), flush=True)
        self.send_response(200)
        self.send_header('Content-Length', '2')
        self.end_headers()
        self.wfile.write(b'OK')


if __name__ == '__main__':
    HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8080), Gateway).serve_forever()
