<?xml version="1.0" encoding="utf-8"?>
<!-- An Index object: a topic holding the index proxy. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:ait="http://www.authorit.com/xml/authorit"
                xmlns:MadCap="http://www.madcapsoftware.com/Schemas/MadCap.xsd"
                exclude-result-prefixes="ait">
  <xsl:include href="aic://x/Page.xslt"/>
  <xsl:template match="/ait:Index">
    <xsl:call-template name="proxy-topic">
      <xsl:with-param name="proxy"><MadCap:indexProxy /></xsl:with-param>
    </xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
