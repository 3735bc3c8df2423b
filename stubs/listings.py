#!/usr/bin/env python3
"""Stand-in for the listings site: serves the 24-hour chart pages that SPData.GetBuffer reads.

The program reaches it as an HTTP proxy (http_proxy=http://127.0.0.1:PORT), so the site's address
in the code stays as it is. Each chart is built from listings.tsv beside this file, dated from the
current day; a channel not in the data answers 404.
Usage: python3 listings.py [PORT]  (0 or none: a free port). It prints the port it listens on.
"""
import datetime
import html
import http.server
import os
import re
import sys

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "listings.tsv")
CHART = re.compile(r"/chart/(cs|cs110)/(400|500)(\d+)\.action")


def chart(channel, prefix):
    today = datetime.date.today()
    tables = []
    with open(DATA, encoding="utf-8") as f:
        for line in f:
            if line.startswith("#") or not line.strip():
                continue
            ch, time, title, summary = line.rstrip("\n").split("\t")
            if ch != channel:
                continue
            start = datetime.datetime.combine(today, datetime.time.fromisoformat(time))
            link = "/schedule/%s%s%s.action" % (prefix, ch, start.strftime("%Y%m%d%H%M"))
            tables.append('<table>\n<tr><td>\n<a href="%s">\n<span class="schedule-title">%s</span></a>\n'
                          '<span class="schedule-summary">%s</span>\n</td></tr>\n</table>\n' % (link, title, summary))
    if not tables:
        return None
    return "<html><head><title>%s</title></head><body>\n%s</body></html>\n" % (html.escape(channel), "".join(tables))


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        m = CHART.search(self.path)
        # The cs chart links programmes with 400, the cs110 chart with 500.
        page = chart(m.group(3), m.group(2)) if m and (m.group(1) == "cs") == (m.group(2) == "400") else None
        body = (page or "not found").encode("utf-8")
        self.send_response(200 if page else 404)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
